/*
 * Refuses any API call outside a list of setup, auth, licence and startup endpoints unless at
 * least one installed application is recorded. The answer comes from the memory cache key
 * LICENCE_INSTALLATION_CHECK, which is filled on a miss by querying installed apps through the
 * unit of work. That key is shared with DatabaseCheckConnectionMiddleware, which removes it when
 * the connection file is missing. A false result throws a CustomInternalException with
 * ERR_NO_LICENCE_INSTALLED.
 */
using cadmin_api.Data.UnitOfWork;
using cadmin_api.QueryParams;
using melvatra.Common.Exceptions;
using melvatra.Common.Utils.DbnConnectionUtils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace cadmin_api.Middleware
{
    public class LicenceCheckInstallationMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly IcclDbnConnectionUtils mDbnConnectionUtils;

        public LicenceCheckInstallationMiddleware(RequestDelegate next)
        {
            _next = next;
            mDbnConnectionUtils = new cclDbnConnectionUtils();
        }

        public async Task Invoke(HttpContext httpContext, IUnitOfWork _unitOfWork, IMemoryCache _memoryCache)
        {
            // Get the current url from the request
            string currentUrl = httpContext.Request.Path.Value;
            // Exact, case-sensitive path matches; these endpoints must work before any licence
            // exists, such as logging in, installing a licence or configuring the database.
            List<string> urls_allowed = new List<string>() { "/api/App/doTestSqlConfigurationAction_App",
                                                             "/api/App/doConfigureAppAction_App",
                                                             "/api/App/doInstallAppAction_App", 
                                                             "/api/Auth/GetUserByToken", 
                                                             "/api/Auth/Login", 
                                                             "/api/Auth/RefreshToken", 
                                                             "/api/Auth/RevokeToken", 
                                                             "/api/Auth/RenewExpiredPassword", 
                                                             "/api/Licence/doGetStartupInfosAction_Licence", 
                                                             "/api/Licence/doCheckLicenceAction_Licence", 
                                                             "/api/Licence/doInstallLicenceAction_Licence", 
                                                             "/api/Licence/doUninstallAppAction_Licence", 
                                                             "/api/Licence/doGetInstalledAppsAction_Licence", 
                                                             "/api/Auth/GenerateXsrfToken", 
                                                             "/api/App/doCheckIfAppInstalled", 
                                                             "/api/Params/doGetStartupInfosAction_Params", 
                                                             "/api/Params/doGetLogoSocieteAction_Params", 
                                                             "/api/Params/doSaveCompanyNameAction_Params" };

            // Paths without "/api" are never checked, while a path containing it anywhere is.
            if (currentUrl.Contains("/api"))
            {
                if (!urls_allowed.Contains(currentUrl))
                {

                    // Only reached for paths outside the list, so the cache and database are not
                    // touched for allowed calls.
                    bool licenceInstalled = _CheckLicenceInstallationFromCache(_unitOfWork, _memoryCache);

                    if (!licenceInstalled)
                    {
                        throw new CustomInternalException(Exceptions.CommonErrorCodes.ERR_NO_LICENCE_INSTALLED, "Aucune licence installée !", new StackTrace().ToString());
                    }
                }
            }
            // Call the next delegate/middleware in the pipeline
            await _next(httpContext);
        }

        /// <summary>
        /// Get licence installation status from cache
        /// </summary>
        /// <param name="_unitOfWork"></param>
        /// <param name="_memoryCache"></param>
        /// <returns></returns>
        private bool _CheckLicenceInstallationFromCache(IUnitOfWork _unitOfWork, IMemoryCache _memoryCache)
        {

            // On a cache miss TryGetValue leaves the out value false, so that is the answer
            // whenever the connection file is absent.
            if (!_memoryCache.TryGetValue("LICENCE_INSTALLATION_CHECK", out bool licence_installation_check))
            {
                string conStringPath = mDbnConnectionUtils.doGetDefaultDbnPathFile_cclDbnConnectionUtils(false);

                if (File.Exists(conStringPath))
                {
                    // Installed means the app query filtered by APPS_INSTALLED returns at least
                    // one row; zero installed apps gives false.
                    licence_installation_check = _unitOfWork.AppDao.runQuery_doGetAppsAction(new QueryParams_App { APPS_INSTALLED = true }).Count() > 0;
                }

                // set cache options
                MemoryCacheEntryOptions _Cache_Options = new MemoryCacheEntryOptions()
                {
                    AbsoluteExpiration = DateTime.Now.AddDays(1),
                    Priority = CacheItemPriority.High,
                    SlidingExpiration = TimeSpan.FromHours(1)
                };

                // Save data in cache.
                _memoryCache.Set<bool>("LICENCE_INSTALLATION_CHECK", licence_installation_check, _Cache_Options);
            }
            return licence_installation_check;
        }
    }

    public static class LicenceCheckInstallationMiddlewareExtensions
    {
        public static IApplicationBuilder UseLicenceCheckInstallationMiddleware(this IApplicationBuilder builder)
        {
            return builder.UseMiddleware<LicenceCheckInstallationMiddleware>();
        }
    }
}
