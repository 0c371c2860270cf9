using System.Collections.Generic;

namespace cadmin_api.ReqParams
{
    /// <summary>
    /// A user to create (empty Id) or update; Password arrives RSA-encrypted and may be empty on
    /// update.
    /// </summary>
    public class ReqParams_AuthRegister
    {
        #region Properties

        public string Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Password { get; set; }
        public List<string> CODES_PERMISSIONS { get; set; }
        public bool AccountEnabled { get; set; }

        #endregion
    }
}
