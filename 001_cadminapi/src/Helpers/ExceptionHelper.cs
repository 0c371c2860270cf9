/*
 * Reports exceptions to Sentry with extra context. CatchApiException attaches the request's
 * parameters, read by ReadHttpRequestBody and with password fields masked, while CatchSqlException
 * attaches the SQL text and parameter values of a failed command. Every path swallows its own
 * errors, so reporting never throws back into the caller.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Sentry;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace cadmin_api.Helpers
{
    public static class ExceptionHelper
    {
        /// <summary>
        /// Read Http body request ( POST or GET ) for more details log informations
        /// </summary>
        /// <param name="_httpContext"></param>
        /// <returns></returns>
        public static async Task<Dictionary<string, string>> ReadHttpRequestBody(HttpContext _httpContext)
        {
            // Returned as is if reading fails, so callers get an empty dictionary rather than an
            // exception; methods other than POST and GET also yield it.
            Dictionary<string, string> httpParams = new Dictionary<string, string>();
            try
            {
                if (_httpContext.Request.Method == "POST")
                {
                    // Rewinding needs a seekable request body; if it is not seekable, the
                    // exception is swallowed and no parameters are returned.
                    _httpContext.Request.Body.Seek(0, SeekOrigin.Begin);

                    //application/x-www-form-urlencoded
                    if (_httpContext.Request.HasFormContentType)
                    {
                        IFormCollection form = await _httpContext.Request.ReadFormAsync();
                        httpParams = form.Keys.ToDictionary(key => key, key => form[key].ToString());
                    }
                    //APPLICATION/JSON
                    else
                    {
                        StreamReader reader = new StreamReader(_httpContext.Request.Body);
                        string body = await reader.ReadToEndAsync();
                        // Only flat JSON objects fit this type; nested objects or arrays make
                        // deserialization throw and leave the dictionary empty, and a JSON null
                        // body yields null.
                        httpParams = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
                    }

                    // Rewinds again so later readers of the body start at the beginning.
                    _httpContext.Request.Body.Seek(0, SeekOrigin.Begin);
                }
                // get params
                else if (_httpContext.Request.Method == "GET")
                {
                    IQueryCollection query = _httpContext.Request.Query;
                    httpParams = query.Keys.ToDictionary(key => key, key => query[key].ToString());
                }
            }
            catch
            {

            }
            return httpParams;
        }

        public static async Task CatchApiException(Exception _exception, HttpContext _httpContext)
        {
            try
            {
                Dictionary<string, string> httpParams = await ReadHttpRequestBody(_httpContext);

                SentrySdk.ConfigureScope(scope =>
                {
                    scope.SetExtra("HTTP DATAS", MaskSecrets(httpParams));
                    scope.Level = SentryLevel.Debug;
                });

                // Send exception to sentry.io
                SentrySdk.CaptureException(_exception);
            }
            catch
            {

            }


        }

        private static Dictionary<string, string> MaskSecrets(Dictionary<string, string> httpParams)
        {
            if (httpParams == null)
            {
                return null;
            }
            // A key containing "password" in any case is masked, so "NewPassword" or
            // "PASSWORD_CONFIRM" become "***"; other values pass unchanged.
            return httpParams.ToDictionary(p => p.Key, p => p.Key.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0 ? "***" : p.Value);
        }


        public static void CatchSqlException(Exception _exception, DbCommand _command)
        {
            try
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.SetExtra("SQL QUERY", _command.CommandText);
                    // Formats parameters as name=value joined by commas, such as
                    // "@ID=5,@NAME=abc".
                    scope.SetExtra("SQL PARAMS", string.Join(",", _command.Parameters.Cast<SqlParameter>().ToList().Select(p => string.Format("{0}={1}", p.ParameterName, p.Value))));
                });

                // Send exception to sentry.io
                SentrySdk.CaptureException(_exception);
            }
            catch
            {

            }
        }

    }
}
