/*
 * Authorizes a request from another application. It reads the NORSATEC-TOKEN header, has the token
 * service validate it, takes the numeric APP_ID claim, checks that application's licence and
 * stores the id in HttpContext.Items for later code.
 */
using System.Linq;
using cadmin_api.Services.AppTokenService;
using cadmin_api.Services.LicenceService;
using melvatra.Common.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace cadmin_api.Middlewares
{
    public class NorsatecAppTokenFilter : IAuthorizationFilter
    {
        private readonly IAppTokenService _appTokenService;
        private readonly ILicenceService _licenceService;
        private readonly string mHeaderNorsatecToken = "NORSATEC-TOKEN";

        public NorsatecAppTokenFilter(IAppTokenService appTokenService, ILicenceService licenceService)
        {
            _appTokenService = appTokenService;
            _licenceService = licenceService;
        }

        public void OnAuthorization(AuthorizationFilterContext context)
        {
            // A missing header gives null, which is passed on to the token check unchanged.
            string bearerToken = context.HttpContext.Request.Headers[mHeaderNorsatecToken].FirstOrDefault();

            var principal = _appTokenService.doCheckAppToken(bearerToken);
            // First throws when the principal has no APP_ID claim, and int.Parse throws when the
            // claim value is not numeric.
            int appId = int.Parse(principal.Claims.Where(x => x.Type == "APP_ID").First().Value);

            _licenceService.doCheckIfAppLicenceIsStillValid((NORSATEC_APPLICATION_ID)appId);
            // The filter never sets context.Result, so it can only stop a request by throwing.
            context.HttpContext.Items["NORSATEC_APP_ID"] = appId;
        }
    }
}
