/*
 * Lets an app list, save and cancel its planifications through the planification service. Each
 * action takes the app id from HttpContext.Items rather than from the request, overwriting any
 * APP_ID the body sent. Errors are mapped the same way as elsewhere: a CustomInternalException
 * becomes BadRequest with its own code, and anything else becomes NotImplemented with code -1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using cadmin_api.Exceptions;
using cadmin_api.Middlewares;
using cadmin_api.QueryParams;
using cadmin_api.Services.PlanificationService;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using static cadmin_api.Exceptions.CommonErrorCodes;

namespace cadmin_api.Controllers.NorsatecApps
{
    /// <summary>
    /// Routed under api/NorsatecApps/Planification; every action passes NorsatecAppTokenFilter
    /// first.
    /// </summary>
    [Route("api/NorsatecApps/[controller]")]
    [ApiController]
    public class PlanificationController : ControllerBase
    {
        private readonly IPlanificationService mPlanificationService;

        public PlanificationController(
            IPlanificationService _planificationServices
            )
        {
            mPlanificationService = _planificationServices;
        }

        /// <summary>
        /// Synchronous; the service receives the query only after its APP_ID has been replaced with
        /// the caller's app.
        /// </summary>
        [HttpPost("doGetPlanificationsAction_Planification")]
        [TypeFilter(typeof(NorsatecAppTokenFilter))]
        public List<Model_Planification> doGetPlanificationsAction_Planification([FromBody] QueryParams_Planification _queryParams)
        {
            try
            {
                NORSATEC_APPLICATION_ID appId = (NORSATEC_APPLICATION_ID)HttpContext.Items["NORSATEC_APP_ID"];
                // Unboxes the stored item directly to the enum, so it must hold that enum or a
                // boxed int.
                _queryParams.APP_ID = appId;

                return mPlanificationService.doGetPlanificationsAction_Planification(_queryParams);
            }
            catch (CustomInternalException e)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest, e.ErrorCode, e.ErrorDescription, e.ReasonPhrase, e.ErrorStackTrace);
            }
            catch (Exception e)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, e.Message, "Une erreur inconnue est survenue lors du traitement.", e.StackTrace);
            }
        }

        /// <summary>
        /// Save goes through the service asynchronously and returns the planification the service
        /// hands back.
        /// </summary>
        [HttpPost("doSavePlanificationJobAction_Planification")]
        [TypeFilter(typeof(NorsatecAppTokenFilter))]
        public async Task<Model_Planification> doSavePlanificationJobAction_Planification([FromBody] Model_Planification _planification)
        {
            try
            {
                NORSATEC_APPLICATION_ID appId = (NORSATEC_APPLICATION_ID)HttpContext.Items["NORSATEC_APP_ID"];
                // Forcing APP_ID here ties the saved planification to the calling app, whatever
                // the body claimed.
                _planification.APP_ID = appId;

                return await mPlanificationService.doSavePlanificationAction_Planification(_planification);
            }
            catch (CustomInternalException e)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest, e.ErrorCode, e.ErrorDescription, e.ReasonPhrase, e.ErrorStackTrace);
            }
            catch (Exception e)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, e.Message, "Une erreur inconnue est survenue lors du traitement.", e.StackTrace);
            }
        }

        /// <summary>
        /// The ID comes from the route and the action returns no body; the planification is fetched
        /// with both the app id and the ID before it is cancelled.
        /// </summary>
        [HttpPost("doCancelPlanificationJobAction_Planification/{ID}")]
        [TypeFilter(typeof(NorsatecAppTokenFilter))]
        public void doCancelPlanificationJobAction_Planification(int ID)
        {
            try
            {
                NORSATEC_APPLICATION_ID appId = (NORSATEC_APPLICATION_ID)HttpContext.Items["NORSATEC_APP_ID"];

                Model_Planification  planification = mPlanificationService.doGetPlanificationAction_Planification(appId, ID);
                // The text passed here equals the service's default cancellation text.
                mPlanificationService.doCancelPlanificationAction_Planification(planification, "Planification Annulée");
            }
            catch (CustomInternalException e)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest, e.ErrorCode, e.ErrorDescription, e.ReasonPhrase, e.ErrorStackTrace);
            }
            catch (Exception e)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, e.Message, "Une erreur inconnue est survenue lors du traitement.", e.StackTrace);
            }
        }
    }
}
