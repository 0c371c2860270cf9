/*
 * Issues a token string for an application id posted in the JSON body by delegating to the app
 * token service. The action carries no authorization attribute of its own. A
 * CustomInternalException from the service becomes a 400 that keeps its code and texts; any other
 * exception becomes a 501 with code -1 and the fixed French reason phrase.
 */
using System;
using cadmin_api.Exceptions;
using cadmin_api.Services.AppTokenService;
using melvatra.Common.Exceptions;
using cadmin_api.Controllers.ReqParams;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace cadmin_api.Controllers.NorsatecApps
{
    [Route("api/NorsatecApps/[controller]")]
    [ApiController]
    public class AppTokenController : ControllerBase
    {
        private readonly IAppTokenService _appTokenService;
        private readonly IAntiforgery _antiForgery;

        public AppTokenController(IAppTokenService appTokenService, IAntiforgery antiForgery)
        {
            _appTokenService = appTokenService;
            _antiForgery = antiForgery;
        }

        [HttpPost("doGenerateAppToken")]
        public string doGenerateAppToken([FromBody] ReqParams_AppTokenGeneration _reqParams)
        {
            try
            {
                // Only APP_ID is read from the body, and the service's token string is returned as
                // the action result.
                return _appTokenService.doGenerateAppToken(_reqParams.APP_ID);
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(System.Net.HttpStatusCode.BadRequest, Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception exception)
            {
                throw new CustomApiException(System.Net.HttpStatusCode.NotImplemented, -1, exception.Message, "Une erreur inconnue est survenue lors du traitement.", exception.StackTrace);
            }
        }
    }
}
