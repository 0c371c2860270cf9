/*
 * Sends an HTML e-mail through the configured SMTP server. The body is a template embedded in the
 * assembly given by the caller, found by the end of its resource name; each @Model.KEY in it is
 * replaced by the value of KEY.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Threading.Tasks;
using FluentEmail.Core;
using FluentEmail.Smtp;
using melvatra.Common.Exceptions;

namespace melvatra.Common.Utils.EmailUtils
{
    /// <summary>
    /// Settings for one send. EMAIL_NOTIFICATION is an optional sender address.
    /// </summary>
    public class cclEmailConfig
    {
        public string SMTP_HOST { get; set; }
        public int SMTP_PORT { get; set; }
        public string SMTP_USERNAME { get; set; }
        public string SMTP_PASSWORD { get; set; }
        public string EMAIL_NOTIFICATION { get; set; }
    }

    public interface IcclEmailUtils
    {
        Task doSendEmailAction_cclEmailUtils(string _to, string _subject, string _templateName, Dictionary<string, object> _model);
    }

    public class cclEmailUtils : IcclEmailUtils
    {
        private readonly Assembly mTemplateAssembly;
        private readonly cclEmailConfig mConfig;

        public cclEmailUtils(Assembly _templateAssembly, cclEmailConfig _config)
        {
            mTemplateAssembly = _templateAssembly;
            mConfig = _config;
        }

        public async Task doSendEmailAction_cclEmailUtils(string _to, string _subject, string _templateName, Dictionary<string, object> _model)
        {
            // Takes the first resource whose full name ends with _templateName. For example,
            // "regenerate-password.cshtml" matches a name with a namespace prefix.
            string resourceName = mTemplateAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(_templateName));
            if (resourceName == null) throw new CustomInternalException(CustomInternalException.ERR_EMAIL_SENDING, $"Modèle d'email introuvable : {_templateName}");
            string body;
            using (StreamReader reader = new StreamReader(mTemplateAssembly.GetManifestResourceStream(resourceName)))
                body = reader.ReadToEnd();
            // This is plain text replacement, not Razor rendering. Null values become empty
            // strings, and placeholders with no key stay as written.
            foreach (KeyValuePair<string, object> entry in _model)
                body = body.Replace("@Model." + entry.Key, WebUtility.HtmlEncode(Convert.ToString(entry.Value)));

            // The factory builds an SmtpClient for the send. It is given no credentials when the
            // user name is empty.
            SmtpSender sender = new SmtpSender(() => new SmtpClient(mConfig.SMTP_HOST, mConfig.SMTP_PORT)
            {
                Credentials = string.IsNullOrEmpty(mConfig.SMTP_USERNAME) ? null : new NetworkCredential(mConfig.SMTP_USERNAME, mConfig.SMTP_PASSWORD)
            });
            // The sender is EMAIL_NOTIFICATION if set. Otherwise it is the SMTP user name when it
            // contains '@', and otherwise the recipient itself.
            string from = !string.IsNullOrEmpty(mConfig.EMAIL_NOTIFICATION) ? mConfig.EMAIL_NOTIFICATION : !string.IsNullOrEmpty(mConfig.SMTP_USERNAME) && mConfig.SMTP_USERNAME.Contains('@') ? mConfig.SMTP_USERNAME : _to;
            // The body is sent as HTML.
            IFluentEmail email = new Email(from).To(_to).Subject(_subject).Body(body, true);
            email.Sender = sender;
            try
            {
                var response = await email.SendAsync();
                // An unsuccessful response is turned into an error carrying its joined messages.
                if (!response.Successful) throw new CustomInternalException(CustomInternalException.ERR_EMAIL_SENDING, string.Join(" ", response.ErrorMessages));
            }
            catch (Exception exception) when (exception is not CustomInternalException)
            {
                // The when filter lets the exception from the response check pass through as is.
                // Any other exception is wrapped with ERR_EMAIL_SENDING, keeping its message and
                // stack trace.
                throw new CustomInternalException(CustomInternalException.ERR_EMAIL_SENDING, exception.Message, exception.StackTrace);
            }
        }
    }
}
