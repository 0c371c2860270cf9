using cadmin_api.Data.UnitOfWork;
using cadmin_api.Services.TokenServices;
using melvatra.Common.Models;
using norsatec_keygen_lib.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace cadmin_api.Services.UserTokenService
{
    /// <summary>
    /// Access tokens of users per application, recorded in ABS_USERS_TOKEN so that the sessions can
    /// be listed and counted against the licence.
    /// </summary>
    public class UserTokenService : IUserTokenService
    {
        private readonly IUnitOfWork mUnitOfWork;
        private readonly ITokenServices mTokenServices;

        public UserTokenService(IUnitOfWork _unitOfWork, ITokenServices _tokenServices)
        {
            mUnitOfWork = _unitOfWork;
            mTokenServices = _tokenServices;
        }

        /// <summary>
        /// The token lasts seven days, as the refresh token given at login.
        /// </summary>
        public string GenerateUserToken(Model_User _user, NORSATEC_APPLICATION_ID _appId)
        {
            DateTime dateCreation = DateTime.Now;
            DateTime dateExpiration = dateCreation.AddDays(7);

            // The name and the name identifier both carry the user name: the filters read the
            // first, GetUserByToken the second.
            List<Claim> userClaims = new List<Claim>()
            {
                new Claim(ClaimTypes.Name, _user.UserName),
                new Claim(ClaimTypes.NameIdentifier, _user.UserName),
                new Claim("APP_ID", ((int)_appId).ToString()),
            };

            Model_UserToken userToken = new Model_UserToken()
            {
                USER_ID = _user.Id,
                USER_TOKEN = mTokenServices.GenerateToken(userClaims, dateExpiration),
                APP_ID = _appId,
                DATE_CREATION = dateCreation,
                DATE_EXPIRATION = dateExpiration,
            };

            return mUnitOfWork.UserTokenDao.runQuery_doCreateUserToken(userToken).USER_TOKEN;
        }

        public void DeleteUserToken(Model_User _user, NORSATEC_APPLICATION_ID _appId)
        {
            mUnitOfWork.UserTokenDao.runQuery_doDeleteUserTokens(_user.Id, _appId);
        }

        /// <summary>
        /// True while fewer users hold an unexpired token of the licence's application than the
        /// licence's NOMBRE_POSTE.
        /// </summary>
        public bool doCheckRemainsUserTokensAction_UserToken(Licence_Model _licence)
        {
            DateTime now = DateTime.Now;

            int connectedUsers = mUnitOfWork.UserTokenDao.runQuery_doGetUserTokensOfApp(_licence.APPLICATION_ID)
                .Where(token => token.DATE_EXPIRATION > now)
                .Select(token => token.USER_ID)
                .Distinct()
                .Count();

            return connectedUsers < _licence.NOMBRE_POSTE;
        }
    }
}
