/*
 * Sends scheduling requests to a web API through one HTTP helper, built from the client factory
 * and base URL, and turns the JSON replies into scheduling models. Each call builds a fresh header
 * dictionary holding the caller's token under NORSATEC-TOKEN, posts to a fixed path and awaits the
 * reply. The list and save calls deserialize that reply, while the cancel call discards it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using melvatra.Common.Models;
using melvatra.Common.Utils.HttpUtils;

namespace melvatra.Common.Api.PlanificationApiUtils
{
    /// <summary>
    /// Client for the scheduling web API; every call authenticates with the NORSATEC-TOKEN header.
    /// </summary>
    public class cclPlanificationApiUtils : IcclPlanificationApiUtils
    {
        private readonly NORSATEC_APPLICATION_ID mAppId;

        private readonly IcclHttpUtils mHttpUtils;
        public cclPlanificationApiUtils(
            NORSATEC_APPLICATION_ID _appId,
            IHttpClientFactory _clientFactory,
            String _baseUrl
            )
        {
            mAppId = _appId;
            // One helper serves every call, so all requests share the same base URL and client
            // factory.
            mHttpUtils = new cclHttpUtils(_clientFactory, _baseUrl);
        }

        async Task<List<Model_Planification>> IcclPlanificationApiUtils.doGetPlanificationsAction_Planification(String _appToken)
        {
            Dictionary<String, String> requestHeader = new Dictionary<String, String>();
            requestHeader.Add("NORSATEC-TOKEN", _appToken);

            // The body dictionary is empty, so the token header is the only caller input the
            // server receives.
            String responseJson = await mHttpUtils.PostRequest(
                "/api/NorsatecApps/Planification/doGetPlanificationsAction_Planification",
                new Dictionary<String, Object>(),
                requestHeader
                );

            // Newtonsoft returns null for a JSON null reply, so callers can get a null list rather
            // than an empty one.
            return JsonConvert.DeserializeObject<List<Model_Planification>>(responseJson);
        }


        async Task<Model_Planification> IcclPlanificationApiUtils.doSavePlanificationJobAction_Planification(String _appToken, Model_Planification _planification)
        {
            Dictionary<String, String> requestHeader = new Dictionary<String, String>();
            requestHeader.Add("NORSATEC-TOKEN", _appToken);

            String responseJson = await mHttpUtils.PostRequest(
                "/api/NorsatecApps/Planification/doSavePlanificationJobAction_Planification",
                new StringContent(JsonConvert.SerializeObject(_planification), Encoding.UTF8, "application/json"),
                requestHeader
                );

            // The method returns the model the server sent back, not the one passed in, so callers
            // should use the result.
            return JsonConvert.DeserializeObject<Model_Planification>(responseJson);
        }


        async Task IcclPlanificationApiUtils.doCancelPlanificationJobAction_Planification(String _appToken, Int32 _planificationId)
        {
            Dictionary<String, String> requestHeader = new Dictionary<String, String>();
            requestHeader.Add("NORSATEC-TOKEN", _appToken);

            // The id is appended to the path, so id 42 posts to
            // .../doCancelPlanificationJobAction_Planification/42. The reply is awaited, but its
            // body is not read.
            await mHttpUtils.PostRequest(
                "/api/NorsatecApps/Planification/doCancelPlanificationJobAction_Planification/" + _planificationId.ToString(),
                new Dictionary<String, Object>(),
                requestHeader
                );
        }
    }
}
