/*
 * Authenticates users of licensed apps: it logs them in with an access token and a refresh token,
 * renews those tokens, revokes a user's session, and checks each app's licence and permission
 * seats. Each action reads the app id stored in HttpContext.Items under NORSATEC_APP_ID, runs the
 * private checks, and persists the user's refresh token through the user service or UserManager.
 * Errors are rethrown as CustomApiException. A CustomInternalException becomes BadRequest and
 * keeps its code and text, while any other exception becomes NotImplemented with code -1.
 * RefreshToken only succeeds with the refresh token that Login or an earlier renewal stored on the
 * user.
 */
using System;
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using AutoMapper;
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Exceptions;
using cadmin_api.Filters;
using cadmin_api.Middlewares;
using cadmin_api.Services.LicenceService;
using cadmin_api.Services.PermissionService;
using cadmin_api.Services.TokenServices;
using cadmin_api.Services.UserService;
using cadmin_api.Services.UserTokenService;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using melvatra.Common.Utils.RSAHelper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace cadmin_api.Controllers.NorsatecApps
{
    /// <summary>
    /// Routed under api/NorsatecApps/Auth; every action is a POST that passes
    /// NorsatecAppTokenFilter before it runs.
    /// </summary>
    [Route("api/NorsatecApps/[controller]")]
    [ApiController]
    public class AuthController : ControllerBase
    {
        private readonly UserManager<Model_User> _userManager;
        private readonly IUserService _userServices;
        private readonly ITokenServices _tokenServices;
        private readonly IMapper _mapper;
        private readonly IUserTokenService _userTokenService;
        private readonly ILicenceService _licenceService;
        private readonly IcclRSAHelper _rsaHelper;
        private readonly IPermissionService _permissionService;

        public AuthController(
            UserManager<Model_User> userManager,
            IUserService userServices,
            ITokenServices tokenServices,
            IMapper mapper,
            IUserTokenService userTokenService,
            ILicenceService licenceService,
            IcclRSAHelper rsaHelper,
            IPermissionService permissionService
        )
        {
            _userManager = userManager;
            _userServices = userServices;
            _tokenServices = tokenServices;
            _mapper = mapper;
            _userTokenService = userTokenService;
            _licenceService = licenceService;
            _rsaHelper = rsaHelper;
            _permissionService = permissionService;
        }

        /// <summary>
        /// The licence is checked before the credentials, so an expired licence refuses every
        /// login, admins included; an unknown user or a wrong password fails with code 401 before
        /// any seat or permission check runs.
        /// </summary>
        [HttpPost("Login")]
        [TypeFilter(typeof(NorsatecAppTokenFilter))]
        public async Task<IActionResult> Login([FromBody] ReqParams_AuthModulesLogin _reqParams)
        {
            try
            {
                // Parses the item's text as an int and casts it to the enum; if the item is
                // missing, ToString on null throws and the general catch turns it into
                // NotImplemented.
                NORSATEC_APPLICATION_ID appId = (NORSATEC_APPLICATION_ID)int.Parse(HttpContext.Items["NORSATEC_APP_ID"].ToString());

                // Check if app licence is still valid
                if (!CheckIfAppLicenceIsValid(appId))
                    throw new CustomInternalException(CommonErrorCodes.ERR_APP_LICENCE_EXPIRED, "La licence de l'application a expirée.", new StackTrace().ToString());

                // Controle des paramètres - start -
                string username = _reqParams.UserName;
                string password = _reqParams.Password;
                // Controle des paramètres - stop -

                Model_User appUser = await _userManager.FindByNameAsync(username);
                // When the user is null, the short-circuit skips the password check; both failures
                // produce the same code and text.
                if (appUser == null || !await _userManager.CheckPasswordAsync(appUser, password))
                    throw new CustomInternalException(401, "Identifiants incorrects.", null);

                // Check if user can login the App based on Permissions and Users Count
                await _doCheckIfAppHasUsersAvailables(appUser, appId);
                _doCheckIfUserHasAccessToApplication(appUser, appId);

                // Tokens are made only after every check has passed, so a rejected login writes
                // nothing to the user.
                string accessToken = _userTokenService.GenerateUserToken(appUser, appId);
                string refreshToken = _tokenServices.GenerateRefreshToken();

                appUser.RefreshToken = refreshToken;
                // The refresh token lives 7 days in server local time; RefreshToken compares it
                // with DateTime.Now, so both sides use the same clock.
                appUser.RefreshTokenExpiryTime = DateTime.Now.AddDays(7);
                await _userServices.doUpdateRefreshTokenUserAction(appUser);

                return Ok(new
                {
                    User = _mapper.Map<Model_User>(appUser),
                    AccessToken = accessToken,
                    RefreshToken = refreshToken
                });
            }
            catch (CustomInternalException Exception)
            {
                // The internal code survives in the body but the HTTP status is 400, so the 401
                // code from bad credentials still arrives as BadRequest.
                throw new CustomApiException(HttpStatusCode.BadRequest, Exception.ErrorCode, Exception.ErrorDescription, Exception.ReasonPhrase, Exception.ErrorStackTrace);
            }
            catch (Exception Exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented, -1, Exception.Message, "Une erreur inconnue est survenue lors du traitement.", Exception.StackTrace);
            }
        }

        /// <summary>
        /// Resolves the user named in an access token; because the principal comes from
        /// GetPrincipalFromExpiredToken, the token's lifetime is checked separately below.
        /// </summary>
        [HttpPost("GetUserByToken")]
        [TypeFilter(typeof(NorsatecAppTokenFilter))]
        public async Task<Model_User> GetUserByToken(ReqParams_AuthAccessToken _reqParams)
        {
            try
            {
                // Controle des paramètres - start -
                string accessToken = _reqParams.AccessToken;
                // Controle des paramètres - stop -

                var principal = _tokenServices.GetPrincipalFromExpiredToken(accessToken);
                string username = principal.Identity.Name;
                Model_User appUser = await _userManager.FindByNameAsync(username);

                // ValidTo is in UTC and is compared with UtcNow; a token whose ValidTo is 10:00
                // UTC is already refused at 10:00:00.
                if (appUser == null || new JwtSecurityToken(accessToken).ValidTo <= DateTime.UtcNow)
                    throw new CustomInternalException(-1, "Invalid client request", null);

                return appUser;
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

        /// <summary>
        /// Rotates the refresh token. The pair is accepted only if the access token names an
        /// existing user whose stored refresh token equals the one sent and has not expired. Only
        /// the token value changes, not its expiry, so renewals stay within the 7 days set at
        /// login.
        /// </summary>
        [HttpPost("RefreshToken")]
        [TypeFilter(typeof(NorsatecAppTokenFilter))]
        public async Task<IActionResult> RefreshToken(ReqParams_AuthModulesRefreshToken _reqParams)
        {
            try
            {
                string accessToken = _reqParams.AccessToken;
                string refreshToken = _reqParams.RefreshToken;

                ClaimsPrincipal principal = _tokenServices.GetPrincipalFromExpiredToken(accessToken);
                string username = principal.Identity.Name;
                Model_User appUser = await _userManager.FindByNameAsync(username);

                // For example, with a stored expiry of 12:00 local time, a request at exactly
                // 12:00 is refused because the test is <=.
                if (appUser == null || appUser.RefreshToken != refreshToken || appUser.RefreshTokenExpiryTime <= DateTime.Now)
                    throw new CustomInternalException(-1, "Session invalide.", null);

                string newRefreshToken = _tokenServices.GenerateRefreshToken();

                appUser.RefreshToken = newRefreshToken;
                // The new refresh token is saved before the response is built, so the old one
                // stops matching at once.
                await _userServices.doUpdateRefreshTokenUserAction(appUser);

                // Here the item is unboxed straight to the enum, which works when the stored
                // object is that enum or a boxed int.
                NORSATEC_APPLICATION_ID appId = (NORSATEC_APPLICATION_ID)HttpContext.Items["NORSATEC_APP_ID"];
                Model_User user = _mapper.Map<Model_User>(appUser);
                return Ok(new Model_AuthenticatedAccess
                {
                    User = user,
                    AccessToken = _userTokenService.GenerateUserToken(appUser, appId),
                    RefreshToken = newRefreshToken
                });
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

        /// <summary>
        /// Also requires NorsatecAppsAuthorizeAttribute, so User.Identity below holds the
        /// authenticated caller; ends the target user's session for the calling app.
        /// </summary>
        [HttpPost("RevokeUserToken")]
        [TypeFilter(typeof(NorsatecAppTokenFilter))]
        [TypeFilter(typeof(NorsatecAppsAuthorizeAttribute))]
        public async Task<IActionResult> RevokeToken([FromBody] ReqParams_AuthModulesRevokeToken _reqParams)
        {
            try
            {
                NORSATEC_APPLICATION_ID appId = (NORSATEC_APPLICATION_ID)HttpContext.Items["NORSATEC_APP_ID"];

                Model_User user = await _userManager.FindByIdAsync(_reqParams.UserId);
                // An unknown id answers 204, the same as a successful revoke.
                if (user == null)
                    return NoContent();

                // Only the user itself or an administrator may end the user's sessions.
                Model_User caller = await _userManager.FindByNameAsync(User.Identity.Name);
                // The caller is looked up by the authenticated name; if none is found, caller.Id
                // throws and the error is mapped to NotImplemented.
                if (caller.Id != user.Id && caller.Role != Enum_UserRole.ADMIN)
                    throw new CustomInternalException(401, "Token invalide.", null);

                // The user holds a single refresh token, so clearing it affects every app, while
                // DeleteUserToken below removes only the token for appId.
                user.RefreshToken = null;
                await _userManager.UpdateAsync(user);

                _userTokenService.DeleteUserToken(user, appId);

                return NoContent();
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

        /// <summary>
        /// The licence counts as valid strictly before DATE_EXPIRATION in local time, so at the
        /// exact expiry instant it is already expired.
        /// </summary>
        bool CheckIfAppLicenceIsValid(NORSATEC_APPLICATION_ID appId)
        {
            norsatec_keygen_lib.Models.Licence_Model _licence = _licenceService.doGetLicenceOfApp(appId);
            DateTime now = DateTime.Now;

            return now < _licence.DATE_EXPIRATION;
        }

        /// <summary>
        /// Delegates to the user-token service, passing the app's licence so it can compare against
        /// it.
        /// </summary>
        bool CheckIfAppHasSessionsAvailables(NORSATEC_APPLICATION_ID appId)
        {
            norsatec_keygen_lib.Models.Licence_Model _licence = _licenceService.doGetLicenceOfApp(appId);
            return _userTokenService.doCheckRemainsUserTokensAction_UserToken(_licence);
        }

        /// <summary>
        /// Counts every enabled non-admin user whose permission list holds the app's code exactly,
        /// including the one logging in if they hold it, and throws when that count exceeds
        /// NOMBRE_POSTE: with 5 seats, 5 such users pass and 6 fail. The count covers all users,
        /// not open sessions.
        /// </summary>
        async Task _doCheckIfAppHasUsersAvailables(Model_User _user, NORSATEC_APPLICATION_ID appId)
        {
            // !!! SPECIAL CONDITION : if user is ADMIN no need to apply this check.
            if (_user.Role == Enum_UserRole.ADMIN)
                return;

            string appCodePermission = _permissionService.doGetAppCodePermissionAction_Permission(appId);

            // A null code means no permission code exists for this app, and the login is refused
            // rather than left unrestricted.
            if (appCodePermission == null)
                throw new CustomInternalException(-1, $"Impossible de récupérer les permissions de l'application {appId}.", new StackTrace().ToString());

            norsatec_keygen_lib.Models.Licence_Model appLicence = _licenceService.doGetLicenceOfApp(appId);

            var users = await _userServices.doGetUsersAction();
            var allowedAppUsers = users
                .Where(user => user.Role != Enum_UserRole.ADMIN && user.CODES_PERMISSIONS.Contains(appCodePermission) && user.AccountEnabled)
                .ToList();

            if (appLicence.NOMBRE_POSTE < allowedAppUsers.Count)
                throw new CustomInternalException(-1, $"Le nombre max d'utilisateurs autorisés à acceder à cette application est atteint! Veuillez modifier les permissions.", new StackTrace().ToString());
        }

        /// <summary>
        /// Non-admins must be enabled and hold at least one permission code containing the app code
        /// as a substring, a looser test than the exact list match used when counting seats.
        /// </summary>
        void _doCheckIfUserHasAccessToApplication(Model_User _user, NORSATEC_APPLICATION_ID appId)
        {
            // !!! SPECIAL CONDITION : if user is ADMIN no need to apply this check.
            if (_user.Role == Enum_UserRole.ADMIN)
                return;

            if (!_user.AccountEnabled)
                throw new CustomInternalException(-1, $"L'utilisateur n'est pas autorisé à acceder à cette application! L'utilisateur est inactif.", new StackTrace().ToString());

            string appCodePermission = _permissionService.doGetAppCodePermissionAction_Permission(appId);

            if (appCodePermission == null)
                throw new CustomInternalException(-1, $"Impossible de récupérer les permissions de l'application {appId}.", new StackTrace().ToString());

            if (_user.CODES_PERMISSIONS.Where(code => code.Contains(appCodePermission)).Count() == 0)
                throw new CustomInternalException(-1, $"L'utilisateur n'est pas autorisé à acceder à cette application! Veuillez vérifier les permissions.", new StackTrace().ToString());
        }
    }
}
