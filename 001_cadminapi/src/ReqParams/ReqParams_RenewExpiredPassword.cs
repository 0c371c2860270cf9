/*
 * Holds three password strings for a request: the current one, the new one, and its confirmation.
 */
namespace cadmin_api.ReqParams
{
    public class ReqParams_RenewExpiredPassword
    {
        #region Properties

        public string CurrentPassword { get; set; }
        public string NewPassword { get; set; }
        public string ConfirmPassword { get; set; }

        #endregion
    }
}
