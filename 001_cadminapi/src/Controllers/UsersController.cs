/*
 * Admin-only user management: loading the startup information for the client, saving a user and
 * deleting a user by id. Startup data is built in two steps: user data comes from the user
 * service, then the permissions of installed applications come from the permission service. Saving
 * decrypts the password with the injected RSA helper when one was sent, then passes the request to
 * the user service. In each action a CustomInternalException becomes a 400 that keeps its code and
 * texts, and any other exception becomes a 501 with code -1.
 */
using cadmin_api.ReqParams;
using cadmin_api.Exceptions;
using cadmin_api.Filters;
using cadmin_api.Models;
using cadmin_api.Services.PermissionService;
using cadmin_api.Services.UserService;
using cadmin_api.StartupInfos;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using melvatra.Common.Utils.RSAHelper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net;
using System.Threading.Tasks;

namespace cadmin_api.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class UsersController : ControllerBase
    {
        private readonly IUserService _userService;
        private readonly IcclRSAHelper _rsaHelper;
        private readonly IPermissionService _permissionService;
        public UsersController(IUserService userService, IcclRSAHelper rsaHelper, IPermissionService permissionService)
        {
            _userService = userService;
            _rsaHelper = rsaHelper;
            _permissionService = permissionService;
        }

        [CAdminAuthorize("Admin")]
        [HttpGet("doGetStartupInfosAction_Users")]
        public async Task<StartupInfos_User> doGetStartupInfosAction_User()
        {
            try
            {
                //mandatory for all users
                StartupInfos_User startupInfos = await _userService.doGetStartupInfosAction();

                // Replaces mPermissions on the object the user service returned, so any value the
                // service set there is overwritten.
                startupInfos.mPermissions = _permissionService.doGetPermissionsInstalledAppsAction_Permission();

                return startupInfos;
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest, Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, Exception.Message, "Une erreur inconnue est survenue lors du traitement.", Exception.StackTrace);
            }
        }

        [CAdminAuthorize("Admin")]
        [HttpPost("doSaveUserAction_Users")]
        public async Task<Model_User> doSaveUserAction_User([FromBody] ReqParams_AuthRegister user)
        {
            try
            {
                // A null or empty password skips decryption and is passed to the service
                // unchanged.
                if (!String.IsNullOrEmpty(user.Password))
                {
                    // The posted password is expected in encrypted form. A value the helper cannot
                    // decrypt throws, and unless that exception is a CustomInternalException it
                    // surfaces as a 501.
                    user.Password = _rsaHelper.Decrypt(user.Password);
                }

                return await _userService.doSaveUserAction(user);
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest, Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, Exception.Message, "Une erreur inconnue est survenue lors du traitement.", Exception.StackTrace);
            }
        }

        [CAdminAuthorize("Admin")]
        [HttpPost("doDeleteUserAction_Users/{ID}")]
        public async Task doDeleteUserAction_User(String ID)
        {
            try
            {
                // The route ID is a string and is forwarded without parsing or checks; nothing is
                // returned on success.
                await _userService.doDeleteUserAction(ID);
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.BadRequest, Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, Exception.Message, "Une erreur inconnue est survenue lors du traitement.", Exception.StackTrace);
            }
        }
    }
}
