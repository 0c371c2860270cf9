/*
 * Adds an IApplicationBuilder extension that places HandleRefreshBrowserMiddleware in the request
 * pipeline at the point where it is called.
 */
using Microsoft.AspNetCore.Builder;

namespace cadmin_api.Middlewares
{
    public static class HandleRefreshBrowserExtensions
    {
        public static IApplicationBuilder UseHandleRefreshBrowserMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<HandleRefreshBrowserMiddleware>();
        }
    }
}
