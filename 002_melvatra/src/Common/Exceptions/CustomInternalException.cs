using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace melvatra.Common.Exceptions
{
    /// <summary>
    /// This class is the custom exception that should be thrown when something goes wrong.
    /// The error description attribute contains the technical message that should not
    /// be displayed to the end user.
    /// </summary>
    public class CustomInternalException : Exception
    {

        /// <summary>
        /// Static, mutable fields, not constants, so they can be reassigned at run time.
        /// </summary>
        public static Int32 ERR_HTTP_REQUEST_POST = 10001;
        public static Int32 ERR_HTTP_REQUEST_GET = 10002;
        public static Int32 ERR_EMAIL_SENDING = 10003;
        public static Int32 ERR_SQL_EXECUTION = 10004;

        /// <summary>
        /// This method is the exception constructor.
        /// </summary>
        /// <param name="errorCode">This parameter is the error of the custom exception.</param>
        /// <param name="errorDescription">This parameter is the description of the custom exception.</param>
        /// <param name="stackTrace">This parameter is the stack trace of the custom exception.</param>
        public CustomInternalException(Int32 errorCode, String errorDescription, String stackTrace = null) : base(errorDescription)
        {
            this.ErrorCode = errorCode;
            this.ErrorDescription = errorDescription;
            // Stored separately from the Exception's own stack trace; stays null unless passed in.
            this.ErrorStackTrace = stackTrace;
        }


        /// <summary>
        /// This property "ErrorCode" represent the code error of the custom exception
        /// </summary>
        public Int32 ErrorCode { get; set; }


        /// <summary>
        /// This property "ErrorDescription" represent the detailed description of the
        ///  custom exception.
        /// </summary>
        public String ErrorDescription { get; set; }


        /// <summary>
        /// This property "ReasonPhrase" represents the reason why the exception is raised.
        /// </summary>
        public String ReasonPhrase { get; set; }


        /// <summary>
        /// This property "ErrorStackTrace" contains the stack trace when the exception is raised.
        /// </summary>
        public String ErrorStackTrace { get; set; }
    }

    /// <summary>
    /// Error payload serialized to JSON by ToString.
    /// </summary>
    public class cclErrorDetails
    {
        public Int32 StatusCode { get; set; }
        public String Message { get; set; }
        public String StackTrace { get; set; }

        public override String ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public cclErrorDetails()
        {
        }

        /// <summary>
        /// Hydrates cclErrorDetails using deserialized string.
        /// </summary>
        /// <param name="_rawExceptionString"></param>
        public cclErrorDetails(String _rawExceptionString)
        {
            // Reads the first key that exists among StatusMessage, ReasonPhrase, Message and
            // message, in that order. Throws when the text is not a JSON object.
            Dictionary<String, Object> errorFields = JsonConvert.DeserializeObject<Dictionary<String, Object>>(_rawExceptionString);
            if (errorFields.ContainsKey("StatusCode"))
            {
                // Throws when StatusCode is present but not an integer.
                this.StatusCode = Int32.Parse(errorFields["StatusCode"].ToString());
            }
            if (errorFields.ContainsKey("StatusMessage"))
            {
                this.Message = errorFields["StatusMessage"].ToString();
            }
            else if (errorFields.ContainsKey("ReasonPhrase"))
            {
                this.Message = errorFields["ReasonPhrase"].ToString();
            }
            else if (errorFields.ContainsKey("Message"))
            {
                this.Message = errorFields["Message"].ToString();
            }
            else if (errorFields.ContainsKey("message"))
            {
                this.Message = errorFields["message"].ToString();
            }
        }
    }

}
