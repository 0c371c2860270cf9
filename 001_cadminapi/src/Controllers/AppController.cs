/*
 * Exposes the console's first-run setup over HTTP: testing SQL settings, installing an uploaded
 * package, applying a configuration and asking whether the application is installed. Each action
 * hands its bound request data straight to IAppService. Its only work of its own is to turn
 * failures into CustomApiException, so every setup rule lives in the service.
 */
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Exceptions;
using cadmin_api.Services.AppService;
using melvatra.Common.Exceptions;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net;
using System.Threading.Tasks;

namespace cadmin_api.Controllers
{
    /// <summary>
    /// Setup of the console, before any database or user exists: no action is restricted, and both
    /// middlewares let these routes through. Errors are mapped as in the other controllers: a
    /// CustomInternalException becomes a 400 and any other exception a 501 with code -1.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    public class AppController : ControllerBase
    {
        /// <summary>
        /// Injected by the framework; Program.cs registers AppService as scoped, so each request
        /// gets its own service instance.
        /// </summary>
        private readonly IAppService _appService;

        public AppController(IAppService appService)
        {
            _appService = appService;
        }

        /// <summary>
        /// Only checks that the server accepts the settings, on master; nothing is returned.
        /// </summary>
        [HttpPost("doTestSqlConfigurationAction_App")]
        public void doTestSqlConfigurationAction_App([FromBody] ReqParams_AppSqlConfiguration _reqParams)
        {
            try
            {
                // Success is signalled by returning normally; a void action yields an empty 200
                // response, so callers learn of a failure only through the thrown exceptions.
                _appService.doTestSqlConfigurationAction(_reqParams);
            }
            catch (CustomInternalException Exception)
            {
                // The service's code, description, reason phrase and stack trace pass through
                // unchanged, and only the status is added. This catch must stay above the general
                // one, which would otherwise take these exceptions first.
                throw new CustomApiException(HttpStatusCode.BadRequest,
                    Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception exception)
            {
                // Any other failure keeps only its message and stack trace. The code -1 and the
                // fixed French reason phrase set it apart from the service's own errors.
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    exception.StackTrace);
            }
        }

        /// <summary>
        /// The settings and the package zip (INSTALLATION_FILE, named after its version, e.g.
        /// 2.6.4.zip) arrive as multipart form data; packages may be as large as AppService allows.
        /// </summary>
        [HttpPost("doInstallAppAction_App")]
        [RequestSizeLimit(300000000)]
        [RequestFormLimits(MultipartBodyLengthLimit = 300000000)]
        public async Task doInstallAppAction_App([FromForm] ReqParams_AppInstallationConfiguration _reqParams)
        {
            try
            {
                // Awaited inside the try, so a fault of the returned task is thrown here and
                // mapped by the catches below. Returning the task unawaited would let such a fault
                // bypass them.
                await _appService.doInstallAppAction(_reqParams);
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
        /// Takes the same SQL settings type as the test action and passes them to the service's
        /// configure step; like the test, it returns nothing.
        /// </summary>
        [HttpPost("doConfigureAppAction_App")]
        public void doConfigureAppAction_App([FromBody] ReqParams_AppSqlConfiguration _reqParams)
        {
            try
            {
                _appService.doConfigureAppAction(_reqParams);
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

        [HttpGet("doCheckIfAppInstalled")]
        public bool doCheckIfAppInstalled()
        {
            try
            {
                // The bool is written as JSON true or false; a check that fails is not reported as
                // false but as an error response.
                return _appService.doCheckIfAppInstalled();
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
