/*
 * Returns, for the signed-in user, the aliases that belong to the calling application. The action
 * runs behind two type filters. It resolves the user from the authenticated name, reads the
 * application id that must already be stored in HttpContext.Items, and asks the alias service for
 * that user's aliases. A CustomInternalException becomes a CustomApiException with status 400 that
 * keeps its code and texts; any other exception becomes a 501 with code -1.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using cadmin_api.Exceptions;
using cadmin_api.Services.AliasService;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using cadmin_api.Filters;
using cadmin_api.Middlewares;
using cadmin_api.Services.UserService;

namespace cadmin_api.Controllers.NorsatecApps
{
    [Route("api/NorsatecApps/[controller]")]
    [ApiController]
    public class AliasController : ControllerBase
    {
        #region Private Variables
        private readonly IAliasService mAliasService;
        private readonly IUserService mUserService;
        #endregion

        #region Constructor
        public AliasController(IAliasService _aliasService, IUserService _userService)
        {
            mAliasService = _aliasService;
            mUserService = _userService;
        }
        #endregion


        [TypeFilter(typeof(NorsatecAppTokenFilter))]
        [TypeFilter(typeof(NorsatecAppsAuthorizeAttribute))]
        [HttpGet("doGetAliasesAction_Alias")]
        public async Task<List<Model_Alias>> doGetAliasesAction_Alias()
        {
            try
            {
                String userName = HttpContext.User.Identity.Name;

                var user = await mUserService.doGetUserByUsernameAction(userName);
                // An unknown user name is raised as CustomInternalException, which the first catch
                // turns into a 400.
                if (user == null)
                    throw new CustomInternalException(-1, "Invalid client request", null);

                // If the item is missing, unboxing null to the enum throws NullReferenceException,
                // which lands in the general catch as a 501.
                NORSATEC_APPLICATION_ID APP_ID = (NORSATEC_APPLICATION_ID)HttpContext.Items["NORSATEC_APP_ID"];

                return mAliasService.doGetAliasesOfUserAction(APP_ID, user.Id);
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
