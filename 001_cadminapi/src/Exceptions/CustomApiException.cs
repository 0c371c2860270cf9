/*
 * Bundles the HTTP status, a numeric code such as those in CommonErrorCodes, a reason phrase and
 * an optional stack trace string into one exception.
 */
using System;
using System.Net;

namespace cadmin_api.Exceptions
{
    public class CustomApiException : Exception
    {
        public int ErrorCode { get; set; }

        public string ErrorDescription { get; set; }

        public string ReasonPhrase { get; set; }

        /// <summary>
        /// Separate from Exception.StackTrace; null unless the caller supplies it.
        /// </summary>
        public string ErrorStackTrace { get; set; }

        public HttpStatusCode HttpStatus { get; set; }

        /// <summary>
        /// The description is also passed to the base class, so it becomes Message.
        /// </summary>
        public CustomApiException(HttpStatusCode httpStatus, int errorCode, string errorDescription, string reasonPhrase, string stackTrace = null)
        : base(errorDescription)
        {
            HttpStatus = httpStatus;

            ErrorCode = errorCode;

            ErrorDescription = errorDescription;

            ReasonPhrase = reasonPhrase;

            ErrorStackTrace = stackTrace;
        }
    }
}
