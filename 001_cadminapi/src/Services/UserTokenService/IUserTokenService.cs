/*
 * Issues and deletes per-application user tokens and checks whether a licence still has seats
 * left.
 */
using melvatra.Common.Models;
using norsatec_keygen_lib.Models;

namespace cadmin_api.Services.UserTokenService
{
    public interface IUserTokenService
    {
        string GenerateUserToken(Model_User _user, NORSATEC_APPLICATION_ID _appId);
        void DeleteUserToken(Model_User _user, NORSATEC_APPLICATION_ID _appId);
        bool doCheckRemainsUserTokensAction_UserToken(Licence_Model _licence);
    }
}
