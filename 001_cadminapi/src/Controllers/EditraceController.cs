/*
 * Exposes the Editrace admin operations over HTTP and hands each one to IEditraceService. Each
 * action takes an alias GUID from the query string, the JSON body or the route, calls one service
 * method and returns its result unchanged. The save-historisation action first resolves the
 * signed-in user through UserManager. All actions use the same error mapping. A
 * CustomInternalException becomes a 400 CustomApiException that keeps its code and texts. Any
 * other exception becomes a 501 with code -1. The controller keeps no request state of its own;
 * its only fields are the two injected dependencies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Exceptions;
using cadmin_api.Filters;
using cadmin_api.Models;
using cadmin_api.Services.EditraceService;
using cadmin_api.StartupInfos;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using zaldavik.Utils;
using Microsoft.AspNetCore.Mvc;

namespace cadmin_api.Controllers
{
    /// <summary>
    /// The [controller] token becomes "Editrace", so each action is reached at api/Editrace/ plus
    /// its own template, for example GET api/Editrace/doBuildGridArchivesAction_Editrace.
    /// [ApiController] makes ASP.NET Core answer an invalid bound model with 400 before the action
    /// body runs.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class EditraceController : ControllerBase
    {
        /// <summary>
        /// ASP.NET Core Identity user manager, used only by the historisation save to turn the
        /// signed-in name into a Model_User for the service.
        /// </summary>
        private readonly Microsoft.AspNetCore.Identity.UserManager<Model_User> _userManager;
        /// <summary>
        /// Set once in the constructor and not reassigned anywhere in this class; every action
        /// delegates to it.
        /// </summary>
        private IEditraceService mEditraceService;
        public EditraceController(IEditraceService _editraceService,
            Microsoft.AspNetCore.Identity.UserManager<Model_User> userManager)
        {
            _userManager = userManager;
            mEditraceService = _editraceService;
        }

        /// <summary>
        /// The alias GUID comes from the query string through ReqParams_Editrace, and the awaited
        /// service result is serialised as returned.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpGet("doGetStartupInfosAction_EdiTrace")]
        public async Task<StartupInfos_Editrace> doGetStartupInfosAction_EdiTrace([FromQuery] ReqParams_Editrace _reqParams)
        {
            // Every action in this controller wraps its call in the same two catches. A
            // CustomInternalException is rethrown as a CustomApiException with 400 and its own
            // code, description, reason phrase and stack trace. Any other exception becomes 501
            // with code -1, the exception message as description and a fixed French reason phrase.
            // The specific catch has to come first, because C# rejects a general catch placed
            // before a more derived one.
            try
            {
                return await mEditraceService.doGetStartupInfosAction_EdiTrace(_reqParams.AliasGuid);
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
        /// Synchronous: the service builds the grid on the request thread, keyed by the alias GUID
        /// from the query.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpGet("doBuildGridTriggerStatutsAction_Editrace")]
        public AbsGrid doBuildGridTriggerStatutsAction_Editrace([FromQuery] ReqParams_Editrace _reqParams)
        {
            try
            {
                return mEditraceService.doBuildGridTriggerStatutsAction_Editrace(_reqParams.AliasGuid);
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
        /// Awaited, so a failure inside the service task surfaces at the await and still reaches
        /// the catches below.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpGet("doBuildGridTriggerHistorisationAction_Editrace")]
        public async Task<AbsGrid> doBuildGridTriggerHistorisationAction_Editrace([FromQuery] ReqParams_Editrace _reqParams)
        {
            try
            {
                return await mEditraceService.doBuildGridTriggerHistorisationAction_Editrace(_reqParams.AliasGuid);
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
        /// The JSON body carries the alias GUID and the Enabled flag.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doSaveTriggerHistorisationAction_Editrace")]
        public async Task doSaveTriggerHistorisationAction_Editrace([FromBody] ReqParams_EditraceHistorisation _reqParams)
        {
            try
            {
                // Both guards throw CustomInternalException inside the try, so the first catch
                // turns them into 400 with code -1. For example, a request whose identity has no
                // name yields 400 carrying "Authentification requise" and the current stack text.
                var username = User.Identity.Name;
                if (username == null) throw new CustomInternalException(-1, "Authentification requise", new StackTrace().ToString());

                // A name with no matching account takes the same 400 path, carrying "Aucun
                // utilisateur associé !".
                var user = await _userManager.FindByNameAsync(username);
                if (user == null) throw new CustomInternalException(-1, "Aucun utilisateur associé !", new StackTrace().ToString());

                // The service is reached only after both checks pass, and it receives the whole
                // user object rather than the name.
                await mEditraceService.doSaveTriggerHistorisationAction_Editrace(_reqParams.AliasGuid, user, _reqParams.Enabled);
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
        /// The route name and the service method name differ: this endpoint calls
        /// doEnableTriggerStatutAction_Editrace with the alias GUID and the Connecteurs list from
        /// the body.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doEnableTriggerAction_Editrace")]
        public void doEnableTriggerAction_Editrace([FromBody] ReqParams_EditraceEnableTriggers _reqParams)
        {
            try
            {
                mEditraceService.doEnableTriggerStatutAction_Editrace(_reqParams.AliasGuid, _reqParams.Connecteurs);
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
        /// Here the GUID is a route segment: GET api/Editrace/doGetAliasStatutAction_Editrace/abc
        /// binds "abc". It is passed on as a plain string; the controller does not check its
        /// format.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpGet("doGetAliasStatutAction_Editrace/{GUID}")]
        public List<Enum_GlobalState> doGetAliasStatutAction_Editrace(string GUID)
        {
            try
            {
                return mEditraceService.doGetAliasStatutAction_Editrace(GUID);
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
        /// Synchronous grid build, keyed by the alias GUID from the query.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpGet("doBuildGridTriggerActivitiesAction_Editrace")]
        public AbsGrid doBuildGridTriggerActivitiesAction_Editrace([FromQuery] ReqParams_Editrace _reqParams)
        {
            try
            {
                return mEditraceService.doBuildGridTriggerActivitiesAction_Editrace(_reqParams.AliasGuid);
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
        /// A POST that takes the alias GUID from the JSON body rather than the query; it returns no
        /// body on success.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doSendErrorLogsAction_Editrace")]
        public void doSendErrorLogsAction_Editrace([FromBody] ReqParams_Editrace _reqParams)
        {
            try
            {
                mEditraceService.doSendErrorLogsAction_Editrace(_reqParams.AliasGuid);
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
        /// Synchronous grid build for the alias GUID from the query; the service's AbsGrid is
        /// returned unchanged.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpGet("doBuildGridArchivesAction_Editrace")]
        public AbsGrid doBuildGridArchivesAction_Editrace([FromQuery] ReqParams_Editrace _reqParams)
        {
            try
            {
                return mEditraceService.doBuildGridArchivesAction_Editrace(_reqParams.AliasGuid);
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
        /// BorneInf and BorneSup are forwarded unchanged and in that order; the controller neither
        /// compares nor validates them.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doArchiveDataAction_Editrace")]
        public void doArchiveDataAction_Editrace([FromBody] ReqParams_EditraceArchivage _reqParams)
        {
            try
            {
                mEditraceService.doArchiveDataAction_Editrace(_reqParams.AliasGuid, _reqParams.BorneInf, _reqParams.BorneSup);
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
    }
}
