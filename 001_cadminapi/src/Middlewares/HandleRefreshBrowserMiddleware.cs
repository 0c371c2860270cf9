/*
 * Runs the rest of the pipeline first and looks only at responses that end with 404. A 404 at the
 * site root redirects to the relative path CAdminWeb/ui/index.html. A 404 under /ui runs the
 * pipeline again, rewritten to /ui/index.html, so a refreshed deep link gets the index page; any
 * other 404 is answered as it is.
 */
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace cadmin_api.Middlewares
{
    /// <summary>
    /// Middleware responsable de la gestion de rafraichissement du navigateur sur une page Angular
    /// </summary>
    public class HandleRefreshBrowserMiddleware
    {
        private readonly RequestDelegate _next;

        public HandleRefreshBrowserMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext httpContext)
        {
            await _next(httpContext);
            if (httpContext.Response.StatusCode == 404)
            {
                if (httpContext.Request.Path.Value.ToLower().Equals("/") || string.IsNullOrEmpty(httpContext.Request.Path.Value))
                {
                    httpContext.Response.Redirect("CAdminWeb/ui/index.html");
                }
                else
                {
                    if (httpContext.Request.Path.Value.ToLower().StartsWith("/ui/") || httpContext.Request.Path.Value.ToLower().Equals("/ui"))
                    {
                        // Example: a 404 on /ui/users/12 is re-run as /ui/index.html. A 404 on
                        // /api/x is not re-run.
                        httpContext.Request.Path = "/ui/index.html";
                        await _next(httpContext);
                    }
                }
            }

        }
    }
}
