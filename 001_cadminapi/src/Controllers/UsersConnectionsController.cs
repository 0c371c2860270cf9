/*
 * Exposes one admin-only GET that returns the user sessions from the user connection service, with
 * no filtering in the controller. A CustomInternalException from the service becomes a 400
 * carrying its code, description, reason phrase and stack trace. Any other exception becomes a 501
 * with code -1, the exception message as description and a fixed French reason phrase.
 */
using cadmin_api.Exceptions;
using cadmin_api.Filters;
using cadmin_api.Models;
using cadmin_api.Services.UserConnectionService;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace cadmin_api.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class UsersConnectionsController : ControllerBase
    {
        private readonly IUserConnectionService _userConnectionService;
        public UsersConnectionsController(IUserConnectionService userConnectionService)
        {
            _userConnectionService = userConnectionService;
        }

        [CAdminAuthorize("Admin")]
        [HttpGet("doGetUsersSessionsAction_UserConnection")]
        public List<Model_UserSession> doGetUsersSessionsAction_UserConnection()
        {
            try
            {
                // The service call is synchronous, and its list is returned unchanged.
                return _userConnectionService.doGetUsersSessionsAction_UserConnection();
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
