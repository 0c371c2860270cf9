/*
 * Two token request bodies: one carries only an access token, and the other pairs an access token
 * with a refresh token.
 */
namespace cadmin_api.Controllers.ReqParams
{
    public class ReqParams_AuthAccessToken
    {
        #region Properties

        public string AccessToken { get; set; }

        #endregion
    }

    public class ReqParams_AuthModulesRefreshToken
    {
        #region Properties

        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }

        #endregion
    }
}
