/*
 * Installs an exception-handler pipeline that turns unhandled exceptions into a JSON
 * cclErrorDetails body. The case is chosen by exact exception type: CustomApiException,
 * CustomInternalException or anything else. Each case reports to Sentry and, for requests that
 * still pass antiforgery checks, refreshes the XSRF-TOKEN cookie before writing the body. Stack
 * traces, and generic messages, are shown only in Development.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using cadmin_api.Exceptions;
using melvatra.Common.Exceptions;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;


namespace cadmin_api.Middlewares
{
    public static class HandleExceptionMiddlewareExtensions
    {
        public static void ConfigureExceptionHandler(this IApplicationBuilder app, IWebHostEnvironment _env, IAntiforgery _antiforgery)
        {
            app.UseExceptionHandler(appError =>
            {
                appError.Run(async context =>
                {
                    // 500 is kept for exceptions of any other type. When no exception feature is
                    // present, the response is a 500 with an empty body.
                    context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                    context.Response.ContentType = "application/json";

                    var contextFeature = context.Features.Get<IExceptionHandlerFeature>();
                    bool showErrorDetails = _env.IsDevelopment();
                    if (contextFeature != null)
                    {
                        Exception exception = contextFeature.Error;
                        Type exceptionType = exception.GetType();
                        // Subclasses of CustomApiException do not match this exact-type test and
                        // are handled by the generic branch.
                        if (exceptionType == typeof(CustomApiException))
                        {
                            CustomApiException webapiException = exception as CustomApiException;
                            string errMessage = webapiException.ErrorDescription;

                            // The error code becomes the HTTP status only when it is not -1 and is
                            // a defined HttpStatusCode value. Otherwise the status is 400: 404
                            // stays 404, while 999 or -1 becomes 400.
                            int errCode = webapiException.ErrorCode != -1 && Enum.IsDefined(typeof(HttpStatusCode), webapiException.ErrorCode) ? webapiException.ErrorCode : (int)HttpStatusCode.BadRequest;

                            context.Response.StatusCode = errCode;
                            CatchErrorToSentry(errMessage, webapiException);
                            // The cookie must be appended before WriteAsync starts the body,
                            // because response headers cannot change after that.
                            await GenerateXsrfToken(_antiforgery, context);
                            await context.Response.WriteAsync(
                                new cclErrorDetails()
                                {
                                    StatusCode = errCode,
                                    Message = errMessage,
                                    StackTrace = showErrorDetails ? webapiException.ErrorStackTrace : null
                                }.ToString()
                            );
                        }
                        else if (exceptionType == typeof(CustomInternalException))
                        {
                            CustomInternalException internalException = exception as CustomInternalException;
                            string errMessage = internalException.ErrorDescription;

                            // The HTTP status here is always 400, while the body's StatusCode
                            // carries the exception's own ErrorCode, so the two values can differ.
                            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                            CatchErrorToSentry(errMessage, internalException);
                            await GenerateXsrfToken(_antiforgery, context);
                            await context.Response.WriteAsync(
                                new cclErrorDetails()
                                {
                                    StatusCode = internalException.ErrorCode,
                                    Message = errMessage,
                                    StackTrace = showErrorDetails ? internalException.ErrorStackTrace : null
                                }.ToString()
                            );
                        }
                        else
                        {
                            // Outside Development, the client gets only a fixed French message,
                            // while Sentry still receives the real message and exception.
                            CatchErrorToSentry(contextFeature.Error.Message, exception);
                            await GenerateXsrfToken(_antiforgery, context);
                            await context.Response.WriteAsync(
                                new cclErrorDetails()
                                {
                                    StatusCode = context.Response.StatusCode,
                                    Message = showErrorDetails ? contextFeature.Error.Message : "Une erreur interne est survenue",
                                    StackTrace = showErrorDetails ? contextFeature.Error.StackTrace : null
                                }.ToString()
                            );
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Sends the message at Info level and then the exception. Any Sentry failure is swallowed,
        /// so reporting never replaces the error response being written.
        /// </summary>
        public static void CatchErrorToSentry(string _errMessage, Exception _errException)
        {
            try
            {
                Sentry.SentrySdk.CaptureMessage(_errMessage, Sentry.SentryLevel.Info);
                Sentry.SentrySdk.CaptureException(_errException);
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Only requests that still pass antiforgery validation get a new token. For other
        /// requests, the existing cookie is left as it is.
        /// </summary>
        public static async Task GenerateXsrfToken(IAntiforgery _antiforgery, HttpContext HttpContext)
        {
            bool isValidRequest = await _antiforgery.IsRequestValidAsync(HttpContext);

            if (isValidRequest)
            {
                var tokens = _antiforgery.GetAndStoreTokens(HttpContext);
                var headerToken = tokens.RequestToken;
                HttpContext.Response.Cookies.Append("XSRF-TOKEN", headerToken, Helpers.XsrfHelper.GetXsrfCookieOptions());
            }
        }
        
    }
}
