/*
 * Holds one user token with its user id, creation and expiry times and application id.
 */
using System;

namespace melvatra.Common.Models
{
    public class Model_UserToken
    {
        public String ID { get; set; }
        public String USER_ID { get; set; }
        public String USER_TOKEN { get; set; }
        public DateTime DATE_CREATION { get; set; }
        public DateTime DATE_EXPIRATION { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
    }
}
