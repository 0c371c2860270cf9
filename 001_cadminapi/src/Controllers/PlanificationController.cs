/*
 * Admin-only endpoints for the CADMIN application's planification records. They list records by
 * filter, list the jobs held by the Quartz scheduler, save a record and cancel one by id. Every
 * action that reads or writes a planification forces APP_ID to CADMIN before calling the service,
 * so any APP_ID a client supplies is ignored. Unlike UsersController and AliasController, this
 * controller turns a CustomInternalException into a 500 rather than a 400, keeping its error code,
 * description, reason phrase and stack trace. Any other exception becomes a 501 with code -1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using cadmin_api.Exceptions;
using cadmin_api.QueryParams;
using cadmin_api.Filters;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using cadmin_api.Services.PlanificationService;
using melvatra.Common.Models;
using melvatra.Common.Exceptions;
using Quartz;

namespace cadmin_api.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class PlanificationController : ControllerBase
    {
        #region Private Variables
        private readonly IPlanificationService mPlanificationService;
        #endregion

        #region Constructor
        public PlanificationController(IPlanificationService _planificationServices)
        {
            mPlanificationService = _planificationServices;
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// CAdminAuthorize("Admin") guards each action in this controller.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doGetPlanificationsAction_Planification")]
        public List<Model_Planification> doGetPlanificationsAction_Planification([FromBody] QueryParams_Planification _queryParams)
        {
            try
            {
                // Overwrites whatever APP_ID the body carried, so the filter always targets
                // CADMIN.
                _queryParams.APP_ID = NORSATEC_APPLICATION_ID.CADMIN;

                return mPlanificationService.doGetPlanificationsAction_Planification(_queryParams);
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError, Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, exception.Message, "Une erreur inconnue est survenue lors du traitement.", exception.StackTrace);
            }
        }

        [CAdminAuthorize("Admin")]
        [HttpGet("doGetScheduledJobs_Planification")]
        public async Task<List<IJobDetail>> doGetScheduledJobs_Planification()
        {
            try
            {
                // The Quartz job details are returned directly, without mapping to a local model.
                return await mPlanificationService.doGetScheduledJobs();
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError, Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, exception.Message, "Une erreur inconnue est survenue lors du traitement.", exception.StackTrace);
            }
        }

        [CAdminAuthorize("Admin")]
        [HttpPost("doSavePlanificationJobAction_Planification")]
        public async Task<Model_Planification> doSavePlanificationJobAction_Planification([FromBody] Model_Planification _planification)
        {
            try
            {
                // The saved record is pinned to CADMIN regardless of the posted APP_ID, and the
                // service's return value is sent back, not the posted object.
                _planification.APP_ID = NORSATEC_APPLICATION_ID.CADMIN;

                return await mPlanificationService.doSavePlanificationAction_Planification(_planification);
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError, Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, exception.Message, "Une erreur inconnue est survenue lors du traitement.", exception.StackTrace);
            }
        }

        /// <summary>
        /// Planification job mark as cancelled
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doCancelPlanificationJobAction_Planification/{ID}")]
        public void doCancelPlanificationJobAction_Planification(int ID)
        {
            try
            {
                NORSATEC_APPLICATION_ID APP_ID = NORSATEC_APPLICATION_ID.CADMIN;

                // The id from the route is looked up only within CADMIN, and the loaded record is
                // then handed to the cancel call with a fixed French reason text.
                Model_Planification mPlanification = mPlanificationService.doGetPlanificationAction_Planification(APP_ID, ID);

                // The cancel call takes the full model rather than the id, which is why the lookup
                // comes first; the action returns nothing on success.
                mPlanificationService.doCancelPlanificationAction_Planification(mPlanification, "Planification Annulée");
                  
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError, Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, exception.Message, "Une erreur inconnue est survenue lors du traitement.", exception.StackTrace);
            }
        }

        #endregion

    }
}
