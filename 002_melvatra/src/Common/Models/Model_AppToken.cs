/*
 * Holds one application token with its creation and expiry times, the source and target
 * application ids, a tenant id and its parameters.
 */
using System;

namespace melvatra.Common.Models
{
    public class Model_AppToken
    {
        public String ID { get; set; }
        public String APP_TOKEN { get; set; }
        public DateTime DATE_CREATION { get; set; }
        public DateTime DATE_EXPIRATION { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public NORSATEC_APPLICATION_ID TARGET_APP_ID { get; set; }
        public String TENANT_ID { get; set; }
        public Model_AppTokenParams APP_TOKEN_PARAMS { get; set; }
    }
}
