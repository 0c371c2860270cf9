/*
 * Wraps SmtpClient's event-based SendAsync in an awaitable Task. SendMailExAsync only queues
 * SendMailExImplAsync on the thread pool. The implementation turns the SendCompleted event into a
 * TaskCompletionSource, which it also passes as the send's user state so the handler can recognise
 * its own send. It links the cancellation token to SendAsyncCancel.
 */
using System;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace cadmin_api.Helpers
{
    public static class SendMailEx
    {
        public static Task SendMailExAsync(this SmtpClient @this, MailMessage message, CancellationToken token = default(CancellationToken))
        {
            return Task.Run(() => SendMailExImplAsync(@this, message, token));
        }

        private static async Task SendMailExImplAsync(SmtpClient client, MailMessage message, CancellationToken token)
        {
            // A token that is already cancelled stops here, before any handler is attached or any
            // mail is sent.
            token.ThrowIfCancellationRequested();
            var tcs = new TaskCompletionSource<bool>();
            SendCompletedEventHandler subscribingHandler = null;
            // The handler removes itself on its first call, so one subscription serves exactly one
            // send.
            Action unsubscribe = () => client.SendCompleted -= subscribingHandler;
            subscribingHandler = async (_, e) =>
            {
                unsubscribe();
                // Yielding moves the completion of the task off the thread that raised
                // SendCompleted.
                await Task.Yield();

                // The user state is this call's TaskCompletionSource, so an event that belongs to
                // another send on the same client fails this task instead of completing it.
                if (!ReferenceEquals(e.UserState, tcs))
                    tcs.TrySetException(new InvalidOperationException("Unexpected UserState"));
                else if (e.Cancelled)
                    tcs.TrySetCanceled();
                else if (e.Error != null)
                    tcs.TrySetException(e.Error);
                else
                    tcs.TrySetResult(true);
            };

            client.SendCompleted += subscribingHandler;
            try
            {
                client.SendAsync(message, tcs);
                // The token is registered only after SendAsync has started. A cancel then aborts
                // the pending send, which comes back as e.Cancelled and a cancelled task.
                using (token.Register(() => client.SendAsyncCancel(), false))
                {
                    await tcs.Task;
                }
            }
            finally
            {
                // This also runs when SendAsync throws synchronously, so the handler is never left
                // attached to the client.
                unsubscribe();
            }
        }
    }
}
