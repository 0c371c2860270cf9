/*
 * Holds the antiforgery settings used by startup and by the filters. ConfigureXsrfOptions sets the
 * framework's cookie and header name. GetXsrfCookieOptions gives the options for the
 * script-readable XSRF-TOKEN cookie. Both switch on IsDevelopment.
 */
using System;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;

namespace cadmin_api.Helpers
{
    public class XsrfHelper
    {
        /// <summary>
        /// This is read once, when the type is first used, so later changes to the environment
        /// variable are not seen.
        /// </summary>
        public static bool IsDevelopment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development";

        public static AntiforgeryOptions ConfigureXsrfOptions(AntiforgeryOptions options)
        {
            // The two branches differ only in SameSite. None lets the cookie go with cross-site
            // requests in Development; Lax is used everywhere else.
            if (IsDevelopment)
            {
                options.Cookie.Path = "/";
                // HttpOnly is off so page script can read the cookie and send its value back in
                // the X-XSRF-TOKEN header.
                options.Cookie.HttpOnly = false;
                options.Cookie.SameSite = SameSiteMode.None;
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                options.HeaderName = "X-XSRF-TOKEN";
            }
            else
            {
                options.Cookie.Path = "/";
                options.Cookie.HttpOnly = false;
                options.Cookie.SameSite = SameSiteMode.Lax;
                options.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
                options.HeaderName = "X-XSRF-TOKEN";
            }

            return options;
        }

        public static CookieOptions GetXsrfCookieOptions()
        {
            var xsrfCookieOptions = new CookieOptions();

            xsrfCookieOptions.HttpOnly = false;

            if (IsDevelopment)
            {
                xsrfCookieOptions.SameSite = SameSiteMode.None;
                // Browsers reject SameSite=None cookies that are not Secure, so both are set
                // together. Outside Development, the default CookieOptions apply.
                xsrfCookieOptions.Secure = true;
            }

            return xsrfCookieOptions;
        }
    }
}
