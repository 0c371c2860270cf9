/*
 * Issues and validates short-lived tokens that the core application creates for a target
 * application. A token row is stored with a token carrying the target's numeric ID as an APP_ID
 * claim and a five-minute expiry, and callers receive the row's ID rather than the token text.
 * Validation looks up that ID, checks the stored expiry, then reads the claims from the stored
 * token.
 */
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Exceptions;
using cadmin_api.Services.TokenServices;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Claims;

namespace cadmin_api.Services.AppTokenService
{
    public class AppTokenService : IAppTokenService
    {
        private readonly IUnitOfWork mUnitOfWork;
        private readonly ITokenServices mTokenServices;
        /// <summary>
        /// The params row is read once when the service is built; its ID becomes each token's
        /// TENANT_ID.
        /// </summary>
        private readonly Model_Params mAppParams;

        public AppTokenService(IUnitOfWork _unitOfWork, ITokenServices _tokenServices)
        {
            mUnitOfWork = _unitOfWork;
            mAppParams = _unitOfWork.ParamsDao.runQuery_doGetParams();
            mTokenServices = _tokenServices;
        }

        public string doGenerateAppToken(NORSATEC_APPLICATION_ID _appId)
        {
            Model_AppToken generatedToken = _createNewAppToken(_appId);

            return generatedToken.ID;
        }

        public Model_AppToken doGetAppToken(string appTokenId)
        {
            return mUnitOfWork.AppTokenDao.runQuery_doGetAppToken(appTokenId);
        }

        /// <summary>
        /// Rejects an empty ID, an unknown ID and a row whose stored DATE_EXPIRATION has passed,
        /// all with ERR_APP_TOKEN_INVALID. Only then are the claims read, and a token without an
        /// APP_ID claim is rejected too.
        /// </summary>
        public ClaimsPrincipal doCheckAppToken(string _appToken)
        {
            if (string.IsNullOrEmpty(_appToken)) throw new CustomInternalException(CommonErrorCodes.ERR_APP_TOKEN_INVALID, AppTokenServiceErrorMessages.APP_TOKEN_0001, new StackTrace().ToString());

            Model_AppToken appToken = doGetAppToken(_appToken);

            if (appToken == null) throw new CustomInternalException(CommonErrorCodes.ERR_APP_TOKEN_INVALID, AppTokenServiceErrorMessages.APP_TOKEN_0002, new StackTrace().ToString());

            // Expiry is checked against the stored date in local time, the same clock used when
            // the row was created.
            if (appToken.DATE_EXPIRATION < DateTime.Now) throw new CustomInternalException(CommonErrorCodes.ERR_APP_TOKEN_INVALID, AppTokenServiceErrorMessages.APP_TOKEN_0002, new StackTrace().ToString());

            // validation du token
            ClaimsPrincipal principal = mTokenServices.GetPrincipalFromExpiredToken(appToken.APP_TOKEN);

            Claim appIdClaim = principal.Claims.Where(x => x.Type == "APP_ID").FirstOrDefault();

            if (appIdClaim == null) throw new CustomInternalException(CommonErrorCodes.ERR_APP_TOKEN_INVALID, AppTokenServiceErrorMessages.APP_TOKEN_0003, new StackTrace().ToString());

            return principal;
        }

        /// <summary>
        /// A token made at 10:00 expires at 10:05, and the same instant goes into both the token
        /// and the row. APP_ID on the row is the core ID and TARGET_APP_ID the requested
        /// application.
        /// </summary>
        private Model_AppToken _createNewAppToken(NORSATEC_APPLICATION_ID _appId)
        {
            DateTime dateCreation = DateTime.Now;
            DateTime dateExpiration = dateCreation.AddMinutes(5);

            // définition des claims
            List<Claim> appTokenClaims = new List<Claim>()
            {
                new Claim("APP_ID",((int)_appId).ToString()),
            };

            Model_AppToken appToken = new Model_AppToken()
            {
                APP_ID = NORSATEC_APPLICATION_ID.NORSATEC_CORE,
                TARGET_APP_ID = _appId,
                APP_TOKEN = mTokenServices.GenerateToken(appTokenClaims, dateExpiration),
                DATE_CREATION = dateCreation,
                DATE_EXPIRATION = dateExpiration,
                TENANT_ID = mAppParams.ID,
            };

            return mUnitOfWork.AppTokenDao.runQuery_doCreateAppToken(appToken);
        }

        private void _removeExistingAppTokens(NORSATEC_APPLICATION_ID _appId)
        {
            mUnitOfWork.AppTokenDao.runQuery_doDeleteAppTokensOfApp(_appId);
        }
    }
}
