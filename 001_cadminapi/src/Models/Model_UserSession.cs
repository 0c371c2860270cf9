/*
 * Represents a user's session in one application: identity, application ID and name, connection
 * and expiry times, and a boolean session status.
 */
using melvatra.Common.Models;
using System;

namespace cadmin_api.Models
{
    public class Model_UserSession
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public string APP_NAME { get; set; }

        public DateTime DATE_CONNEXION { get; set; }

        public DateTime DATE_EXPIRATION { get; set; }
        public bool SESSION_STATUS { get; set; }
    }
}
