/*
 * Contract for module queries: the application parameters, a module's information by application
 * id, an app token by id, and a user token.
 */
using melvatra.Common.Models;

namespace melvatra.Dao.norsatec_module_dao
{
    public interface INorsatecModulesDao
    {
        Model_Params runQuery_doNorsatecAppParams();
        Model_App runQuery_doGetNorsatecModuleInfos(NORSATEC_APPLICATION_ID appId);
        Model_AppToken runQuery_doGetAppToken(string appTokenId);
        Model_UserToken runQuery_doGetUserToken(NORSATEC_APPLICATION_ID appId, string UserId);
    }
}
