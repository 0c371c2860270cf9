/*
 * Checks antiforgery tokens on every filtered request, except in the environment named exactly
 * "IIS Express Tests". A valid request gets a fresh token in the script-readable XSRF-TOKEN
 * cookie. An invalid one is passed to ValidateRequestAsync, which throws an
 * AntiforgeryValidationException.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;

namespace cadmin_api.Middlewares
{
    public class CValidateAntiForgeryFilter : IAsyncAuthorizationFilter
    {
        private readonly IAntiforgery antiforgery;
        private readonly IWebHostEnvironment env;

        public CValidateAntiForgeryFilter(IAntiforgery _antiforgery, IWebHostEnvironment _env)
        {
            antiforgery = _antiforgery;
            env = _env;
        }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            if (!_IsTestEnvironment())
            {
                // IsRequestValidAsync reports the outcome without throwing, which lets the valid
                // path refresh the token.
                bool isValidRequest = await antiforgery.IsRequestValidAsync(context.HttpContext);

                if (isValidRequest)
                {
                    _generateXsrfToken(context.HttpContext);
                }
                else
                {
                    // This is reached only for invalid requests, so its purpose here is the
                    // exception it raises.
                    await antiforgery.ValidateRequestAsync(context.HttpContext);
                }
            }
        }

        private void _generateXsrfToken(HttpContext HttpContext)
        {
            // GetAndStoreTokens sets the framework's own cookie token and returns the matching
            // request token. The client sends that token back in the X-XSRF-TOKEN header.
            var tokens = antiforgery.GetAndStoreTokens(HttpContext);
            var headerToken = tokens.RequestToken;
            HttpContext.Response.Cookies.Append("XSRF-TOKEN", headerToken, Helpers.XsrfHelper.GetXsrfCookieOptions());
        }

        private bool _IsTestEnvironment()
        {
            // The comparison is exact and case-sensitive, so any other spelling of the name keeps
            // validation on.
            return env.EnvironmentName.Equals("IIS Express Tests");
        }
    }
}
