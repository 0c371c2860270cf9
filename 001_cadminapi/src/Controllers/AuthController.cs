/*
 * The controller serves routes under api/auth that issue an anti-forgery cookie, log an admin in
 * with RSA-encrypted credentials, rotate and revoke refresh tokens, and change an expired
 * password. Login and RefreshToken both build an access token through the user token service and a
 * new refresh token through the token services. Each stores the refresh token on the user record
 * through the user service and returns the mapped user with both tokens. RefreshToken accepts only
 * a refresh token equal to the stored, unexpired one, so each rotation makes the previous value
 * stop matching. Every action turns a CustomInternalException into a CustomApiException with the
 * same code and description, and any other exception into a NotImplemented CustomApiException with
 * code -1.
 */
using System;
using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using AutoMapper;
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Exceptions;
using cadmin_api.Filters;
using cadmin_api.Helpers;
using cadmin_api.ReqParams;
using cadmin_api.Services.TokenServices;
using cadmin_api.Services.UserService;
using cadmin_api.Services.UserTokenService;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using melvatra.Common.Utils.RSAHelper;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace cadmin_api.Controllers
{
    [Route("api/[controller]")] //traffic : /api/auth
    [ApiController]
    public class AuthController : ControllerBase
    {
        /// <summary>
        /// All seven dependencies arrive through the constructor and are only read afterwards; the
        /// actions share no other state between requests.
        /// </summary>
        private readonly UserManager<Model_User> _userManager;
        private readonly IUserService _userServices;
        private readonly ITokenServices _tokenServices;
        private readonly IcclRSAHelper _rsaHelper;
        private readonly IMapper _mapper;
        private readonly IAntiforgery _antiForgery;
        private readonly IUserTokenService _userTokenService;

        public AuthController( UserManager<Model_User> userManager,
                                IUserService userServices,
                                ITokenServices tokenServices, 
                                IcclRSAHelper rsaHelper,
                                IMapper mapper,
                                IAntiforgery antiForgery,
                                IUserTokenService userTokenService)
        {
            _userManager = userManager;
            _userServices = userServices;
            _tokenServices = tokenServices;
            _rsaHelper = rsaHelper;
            _mapper = mapper;
            _antiForgery = antiForgery;
            _userTokenService = userTokenService;
        }

        /// <summary>
        /// The antiforgery check is skipped here so a client that holds no token yet can call this
        /// route to get one.
        /// </summary>
        [IgnoreAntiforgeryToken]
        [HttpPost("GenerateXsrfToken")]
        public IActionResult GenerateXsrfToken()
        {
            try
            {
                // GetAndStoreTokens writes the cookie half of the token pair to the response and
                // returns the set whose request half is copied below.
                AntiforgeryTokenSet tokens = _antiForgery.GetAndStoreTokens(HttpContext);
                var xsrfToken = tokens.RequestToken;
                // The request token goes into its own XSRF-TOKEN cookie, with the options built by
                // XsrfHelper, next to the cookie token set by the antiforgery service.
                Response.Cookies.Append("XSRF-TOKEN", xsrfToken, XsrfHelper.GetXsrfCookieOptions());
                return NoContent();
            }
            catch (CustomInternalException ex)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError, ex.ErrorCode,
                        ex.ErrorDescription, ex.ReasonPhrase, ex.ErrorStackTrace);
            }
            catch (Exception ex)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1,
                        ex.Message, "Une erreur inconnue est survenue lors du traitement.",ex.StackTrace);
            }
        } //}}}

        [CAdminAuthorize("Admin")]
        [HttpGet("GetUserByToken")]
        public async Task<Model_User> GetUserByToken()
        {
            try
            {
                // The user name is read from the NameIdentifier claim; if that claim is absent,
                // FindFirst returns null and reading Value throws, which ends in the
                // NotImplemented branch with code -1.
                var currentUserName = User.FindFirst(ClaimTypes.NameIdentifier).Value;
                // FindByNameAsync returns null when no user has this name, and that null is
                // returned as the result.
                return await _userManager.FindByNameAsync(currentUserName);
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError, Exception.ErrorCode,
                        Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1,
                        Exception.Message, "Une erreur inconnue est survenue lors du traitement.",Exception.StackTrace);
            }
        } //}}}

        [HttpPost("Login")]
        public async Task<IActionResult> Login([FromBody] ReqParams_AuthModulesLogin _reqParams)
        {
            try
            {
                // Both credentials arrive RSA-encrypted; a decryption failure lands in the general
                // catch rather than the 401 branch.
                string username = _rsaHelper.Decrypt(_reqParams.UserName);
                string password = _rsaHelper.Decrypt(_reqParams.Password);

                var appUser = await _userManager.FindByNameAsync(username);

                // An unknown user and a wrong password raise the same message, so the response
                // does not reveal which check failed.
                if (appUser == null || !await _userManager.CheckPasswordAsync(appUser, password))
                    throw new CustomInternalException(401, "Identifiants incorrects.", null);

                // A valid non-admin account is rejected with that same message.
                if (appUser.Role != Enum_UserRole.ADMIN)
                    throw new CustomInternalException(401, "Identifiants incorrects.", null);
                   
                // The access token is tied to the NORSATEC_BACK_ID application; RevokeToken
                // deletes it with the same id.
                string accessToken = _userTokenService.GenerateUserToken(appUser, NORSATEC_APPLICATION_ID.NORSATEC_BACK_ID);
                string refreshToken = _tokenServices.GenerateRefreshToken();
                // The refresh token and its expiry are saved before the response, because
                // RefreshToken later compares against these stored values; a login at 10:00 on day
                // 1 gives a refresh token valid until 10:00 on day 8, local server time.
                appUser.RefreshToken = refreshToken;
                appUser.RefreshTokenExpiryTime = DateTime.Now.AddDays(7); //hardcoded value
                await _userServices.doUpdateRefreshTokenUserAction(appUser);

                return Ok(new Model_AuthenticatedAccess
                {
                    User = _mapper.Map<Model_User>(appUser),
                    AccessToken = accessToken, 
                    RefreshToken = refreshToken
                });
            }
            catch (CustomInternalException Exception)
            {
                // Unlike the other actions, Login reports internal failures, including the
                // bad-credential cases above, as 401.
                throw new CustomApiException(HttpStatusCode.Unauthorized, Exception.ErrorCode,
                        Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1,
                        Exception.Message, "Une erreur inconnue est survenue lors du traitement.",Exception.StackTrace);
            }
        } //}}}

        [CAdminAuthorize("Admin")]
        [HttpPost("RefreshToken")]
        public async Task<IActionResult> RefreshToken(ReqParams_AuthModulesRefreshToken _reqParams)
        {
            try
            {
                var accessToken = _reqParams.AccessToken;
                var refreshToken = _reqParams.RefreshToken;

                // The principal is read from an access token that may already be expired, so the
                // user can still be found after the short-lived token lapses.
                var principal = _tokenServices.GetPrincipalFromExpiredToken(accessToken);
                var username = principal.Identity.Name; 

                var appUser = await _userManager.FindByNameAsync(username);

                // The request is rejected if the user is gone, the refresh token differs from the
                // stored one, or the stored expiry has passed.
                if (appUser == null || appUser.RefreshToken != refreshToken || appUser.RefreshTokenExpiryTime <= DateTime.Now)
                    throw new CustomInternalException(401, "Token invalide.", null);

                var newRefreshToken = _tokenServices.GenerateRefreshToken();

                // Only the token value is replaced; RefreshTokenExpiryTime keeps the value set at
                // login, so every rotated token expires at that same moment.
                appUser.RefreshToken = newRefreshToken;
                await _userServices.doUpdateRefreshTokenUserAction(appUser);

                Model_User user = _mapper.Map<Model_User>(appUser);

                // A new access token is sent back with the new refresh token.
                return Ok(new Model_AuthenticatedAccess()
                {
                    User = user, 
                    AccessToken = _userTokenService.GenerateUserToken(appUser, NORSATEC_APPLICATION_ID.NORSATEC_BACK_ID), 
                    RefreshToken = newRefreshToken
                });
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError, Exception.ErrorCode,
                        Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1,
                        Exception.Message, "Une erreur inconnue est survenue lors du traitement.",Exception.StackTrace);
            }
        } //}}}

        [HttpPost("RevokeToken")]
        public async Task<IActionResult> RevokeToken()
        {
            try
            {
                // Name is null when the request carries no authenticated identity, which returns a
                // bare 401 without an error body.
                var username = User.Identity.Name;

                if (username == null)
                    return Unauthorized();

                var user = await _userManager.FindByNameAsync(username);

                if (user == null)
                    throw new CustomInternalException(401, "Token invalide.", null);

                // Clearing the stored refresh token means a later refresh request that sends the
                // old value no longer matches.
                user.RefreshToken = null;
                // Here the update goes straight through UserManager, while Login and RefreshToken
                // persist through the user service.
                await _userManager.UpdateAsync(user);

                // The same application id used at creation selects which access token record is
                // deleted.
                _userTokenService.DeleteUserToken(user, NORSATEC_APPLICATION_ID.NORSATEC_BACK_ID);

                return Ok();
            }
            catch (CustomInternalException Exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError, Exception.ErrorCode,
                        Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1,
                        Exception.Message, "Une erreur inconnue est survenue lors du traitement.",Exception.StackTrace);
            }
        } //}}}

        [CAdminAuthorize("Admin")]
        [HttpPost("RenewExpiredPassword")]
        public async Task<IActionResult> RenewExpiredPassword([FromBody] ReqParams_RenewExpiredPassword _reqParams)
        {
            try
            {
                // The user comes from the authenticated identity, not from the request body, so
                // only the caller's own password can be changed.
                var username = User.Identity.Name;
                var user = await _userManager.FindByNameAsync(username);

                if (user == null)
                    throw new CustomInternalException(401, "Token invalide.", null);

                // All three password fields arrive RSA-encrypted and are passed decrypted to the
                // user service, which performs the change.
                var currentPassword = _rsaHelper.Decrypt(_reqParams.CurrentPassword);
                var newPassword = _rsaHelper.Decrypt(_reqParams.NewPassword);
                var confirmPassword = _rsaHelper.Decrypt(_reqParams.ConfirmPassword);
                await _userServices.doChangePasswordUserAction(user, currentPassword, newPassword, confirmPassword);

                // The expired flag is cleared only after the password change returns; if the
                // change throws, the flag stays set and is not persisted.
                user.IsPasswordExpired = 0; 
                await _userServices.doUpdatePasswordExpirationAction(user, false);

                return NoContent();
            }
            catch(CustomInternalException Exception)
            {
                 // Failures from the password change, such as a wrong current password, come back
                 // as 500 with the service's own error code.
                 throw new CustomApiException(HttpStatusCode.InternalServerError, Exception.ErrorCode,
                        Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1,
                        Exception.Message, "Une erreur inconnue est survenue lors du traitement.",Exception.StackTrace);
            }
        } //}}}

    }
}
