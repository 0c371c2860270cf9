/*
 * Contract for app tokens: generate one for an application id, fetch one by id, and validate a
 * token into a claims principal.
 */
using melvatra.Common.Models;
using System.Security.Claims;

namespace cadmin_api.Services.AppTokenService
{
    public interface IAppTokenService
    {
        string doGenerateAppToken(NORSATEC_APPLICATION_ID _appId);
        Model_AppToken doGetAppToken(string appTokenId);
        ClaimsPrincipal doCheckAppToken(string _appToken);
    }
}
