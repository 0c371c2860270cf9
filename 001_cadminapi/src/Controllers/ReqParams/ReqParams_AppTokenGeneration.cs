/*
 * Request body carrying only the application id used for token generation.
 */
using melvatra.Common.Models;

namespace cadmin_api.Controllers.ReqParams
{
    public class ReqParams_AppTokenGeneration
    {
        public NORSATEC_APPLICATION_ID APP_ID { get; set; }

    }
}
