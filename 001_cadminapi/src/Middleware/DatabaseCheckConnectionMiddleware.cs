/*
 * Gates every request whose path contains "/api" on the database connection file written at
 * configuration time. Without that file only a short list of setup and auth endpoints may pass,
 * and the cached licence check is dropped before failing. With the file present, every path
 * outside a second list has its connection string read and a live connection opened before the
 * request moves on. Failures surface as CustomInternalException, so the rest of the pipeline runs
 * only after both checks pass.
 */
using cadmin_api.Services.AliasService;
using melvatra.Common.Exceptions;
using melvatra.Common.Utils.DbnConnectionUtils;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace cadmin_api.Middleware
{
    public class DatabaseCheckConnectionMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IcclDbnConnectionUtils mDbnConnectionUtils;

        public DatabaseCheckConnectionMiddleware(RequestDelegate next)
        {
            _next = next;
            mDbnConnectionUtils = new cclDbnConnectionUtils();
        }

        public async Task Invoke(HttpContext httpContext, IConfiguration Configuration, IMemoryCache _memoryCache, IAntiforgery _antiforgery)
        {
            // Get the current url from the request
            string currentUrl = httpContext.Request.Path.Value;
            // urls_allowed may run with no connection file; dbconfig_url_allowed skips the live
            // connection test. Both are matched exactly and case-sensitively against the path, so
            // a trailing slash or different casing is not exempt.
            List<string> urls_allowed = new List<string>() { "/Ping", "/api/App/doTestSqlConfigurationAction_App", "/api/App/doConfigureAppAction_App", "/api/App/doInstallAppAction_App", "/api/Auth/GenerateXsrfToken", "/api/Auth/RevokeToken", "/api/App/doCheckIfAppInstalled" };
            List<string> dbconfig_url_allowed = new List<string>() { "/Ping", "/api/App/doTestSqlConfigurationAction_App", "/api/App/doConfigureAppAction_App", "/api/App/doInstallAppAction_App", "/api/Auth/GenerateXsrfToken", "/api/App/doCheckIfAppInstalled" };

            // A substring test, so any path containing "/api" anywhere is checked, and paths such
            // as /Ping pass straight through.
            if (currentUrl.Contains("/api"))
            {
                string conStringPath = mDbnConnectionUtils.doGetDefaultDbnPathFile_cclDbnConnectionUtils(false);

                if (!urls_allowed.Contains(currentUrl) && !File.Exists(conStringPath))
                {
                    // Removing the cached licence result makes the licence middleware recompute it
                    // once the connection file exists again.
                    _ClearCache(_memoryCache);
                    throw new CustomInternalException(Exceptions.CommonErrorCodes.ERR_DB_CONNECTION_STRING_NOT_SET, "La chaine de connexion à la base de données est introuvable. ", new StackTrace().ToString());
                }
                // A route allowed without the connection file skips the live test while there is none.
                if (!dbconfig_url_allowed.Contains(currentUrl) && File.Exists(conStringPath))
                {
                    string conString = File.ReadAllText(conStringPath);
                    SqlConnectionStringBuilder csBuilder = new SqlConnectionStringBuilder(conString);
                    // Opens and closes a connection on each gated request; an unreachable server
                    // throws here instead of reaching the controller.
                    AliasServiceUtils.CheckConnectionString(csBuilder);
                }
            }
            // Call the next delegate/middleware in the pipeline
            await _next(httpContext);
        }

        private void _ClearCache(IMemoryCache _memoryCache)
        {

            if (_memoryCache.TryGetValue("LICENCE_INSTALLATION_CHECK", out bool licenceInstalled))
            {
                _memoryCache.Remove("LICENCE_INSTALLATION_CHECK");
            }

        }
    }

    public static class DatabaseCheckConnectionMiddlewareExtensions
    {
        public static IApplicationBuilder UseDatabaseCheckConnectionMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<DatabaseCheckConnectionMiddleware>();
        }
    }
}
