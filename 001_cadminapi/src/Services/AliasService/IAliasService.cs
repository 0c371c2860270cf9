/*
 * Contract for managing aliases: startup info, a connectivity check by alias guid,
 * connection-string validation, listing a user's aliases per app and the databases a configuration
 * reaches, then connecting, renaming and disconnecting. Disconnect takes a flag confirming data
 * deletion; only connect and disconnect are asynchronous.
 */
using cadmin_api.Controllers.ReqParams;
using cadmin_api.StartupInfos;
using melvatra.Common.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cadmin_api.Services.AliasService
{
    public interface IAliasService
    {
        StartupInfos_Alias doGetStartupInfosAction();
        bool doCheckIfAliasIsAlwaysConnected(string _aliasGuid);

        Model_Alias doValidateConnectionStringAction(ReqParams_AliasConfiguration _reqParams);
        List<Model_Alias> doGetAliasesOfUserAction(NORSATEC_APPLICATION_ID _appId, string _userId);
        List<Model_AliasSqlDatabase> doGetDatabasesAction(ReqParams_AliasConfiguration _reqParams);

        Task<Model_Alias> doConnectAliasAction(ReqParams_AliasConfiguration _reqParams);
        Model_Alias doRenameAliasAction(string _baseId, string _aliasName);
        Task<Model_Alias> doDisconnectAliasAction(string _baseId, bool _confirmDeleteDatas);
    }
}
