/*
 * Holds the parameters attached to an application token: its ids, tenant, source and target
 * application, user, token and expiry.
 */
using System;

namespace melvatra.Common.Models
{
    public class Model_AppTokenParams
    {
        public String GUID_TOKEN { get; set; }
        public String TENANT_ID { get; set; }
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }
        public NORSATEC_APPLICATION_ID FROM_APP { get; set; }
        public String USER_ID { get; set; }
        public String APP_TOKEN { get; set; }
        public DateTime DATE_EXPIRATION { get; set; }
        /// <summary>
        /// IS_SAAS is an Int32 that reads 0 unless it is set.
        /// </summary>
        public Int32 IS_SAAS { get; set; } = 0;
    }
}
