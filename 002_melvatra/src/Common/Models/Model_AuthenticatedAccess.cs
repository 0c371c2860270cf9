/*
 * Holds a user together with an access token and a refresh token.
 */
using System;

namespace melvatra.Common.Models
{
    public class Model_AuthenticatedAccess
    {
        public Model_User User { get; set; }
        public String AccessToken { get; set; }
        public String RefreshToken { get; set; }
    }
}
