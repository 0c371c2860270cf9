/*
 * Login request body holding a user name and a password.
 */
namespace cadmin_api.Controllers.ReqParams
{
    public class ReqParams_AuthModulesLogin
    {
        #region Properties

        public string UserName { get; set; }
        public string Password { get; set; }

        #endregion
    }
}
