/*
 * Request body for token revocation that carries only a user id string.
 */
namespace cadmin_api.Controllers.ReqParams
{
    public class ReqParams_AuthModulesRevokeToken
    {
        #region Properties

        public string UserId { get; set; }

        #endregion
    }
}
