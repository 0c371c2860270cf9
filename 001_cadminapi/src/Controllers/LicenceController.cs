/*
 * Exposes licence handling under api/Licence. Its actions read startup info, check or install an
 * uploaded licence file, list installed apps and uninstall an app by id. Each action delegates to
 * ILicenceService. The two upload actions read the multipart form themselves and pass on only its
 * first file. Errors are mapped as in the Editrace controller: a CustomInternalException becomes
 * 400 with its own details, and anything else becomes 501 with code -1 and a fixed French reason
 * phrase.
 */
using cadmin_api.Exceptions;
using cadmin_api.Filters;
using cadmin_api.Services.LicenceService;
using cadmin_api.StartupInfos;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using norsatec_keygen_lib.Models;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace cadmin_api.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class LicenceController : ControllerBase
    {
        /// <summary>
        /// The only dependency, injected through the constructor and used by every action.
        /// </summary>
        private readonly ILicenceService _licenceService;

        public LicenceController(ILicenceService licenceService)
        {
            _licenceService = licenceService;
        }

        /// <summary>
        /// Takes no input; the returned StartupInfos_Licence is whatever the service builds.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpGet("doGetStartupInfosAction_Licence")]
        public StartupInfos_Licence doGetStartupInfosAction_Licence()
        {
            try
            {
                return _licenceService.doGetStartupInfosAction();
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest,
                    Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    exception.StackTrace);
            }
        }

        [CAdminAuthorize("Admin")]
        [HttpPost("doCheckLicenceAction_Licence")]
        public async Task<Licence_Model> doCheckLicenceAction_Licence()
        {
            try
            {
                // The form is read explicitly rather than bound, so only the first uploaded file
                // counts and any others are ignored. If the request has no file, Files[0] throws;
                // if the content is not a form, ReadFormAsync throws. Either exception lands in
                // the general catch and gives 501 with code -1.
                var formCollection = await Request.ReadFormAsync();
                var uploadedLicenceFile = formCollection.Files[0];

                // Returns the service's Licence_Model for the file without installing anything;
                // installing goes through the separate endpoint below.
                return await _licenceService.doCheckLicenceAction(uploadedLicenceFile);
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest,
                    Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    Exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    Exception.StackTrace);
            }
        }

        [CAdminAuthorize("Admin")]
        [HttpPost("doInstallLicenceAction_Licence")]
        public async Task<Model_App> doInstallLicenceAction_Licence()
        {
            try
            {
                var formCollection = await Request.ReadFormAsync();
                var uploadedLicenceFile = formCollection.Files[0];

                // Uses the same first-file read as the check action, but here the service installs
                // the licence and returns the resulting Model_App.
                return await _licenceService.doInstallLicenceAppAction(uploadedLicenceFile);
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest,
                    Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    Exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    Exception.StackTrace);
            }
        }

        /// <summary>
        /// Unlike the other actions in this controller, this one carries no CAdminAuthorize
        /// attribute.
        /// </summary>
        [HttpGet("doGetInstalledAppsAction_Licence")]
        public List<Model_App> doGetInstalledAppsAction_Licence()
        {
            try
            {
                return _licenceService.doGetInstalledAppsAction_Licence();
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest,
                    Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    exception.StackTrace);
            }
        }

        /// <summary>
        /// APP_ID from the JSON body names the app to remove. The task completes with no response
        /// body.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doUninstallAppAction_Licence")]
        public async Task doUninstallAppAction_Licence([FromBody] Controllers.ReqParams.ReqParams_AppUninstall _reqParams)
        {
            try
            {
                await _licenceService.doUninstallLicenceAppAction(_reqParams.APP_ID);
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest,
                    Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    Exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    Exception.StackTrace);
            }
        }
    }
}
