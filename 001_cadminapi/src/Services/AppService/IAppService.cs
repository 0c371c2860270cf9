/*
 * Contract for setup: checking installation, testing a SQL configuration against a database
 * (master by default) and returning its connection-string builder, saving the configuration,
 * running the installation asynchronously, and listing update information.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Models;
using Microsoft.AspNetCore.Http;

namespace cadmin_api.Services.AppService
{
    public interface IAppService
    {
        bool doCheckIfAppInstalled();
        SqlConnectionStringBuilder doTestSqlConfigurationAction(ReqParams_AppSqlConfiguration _sqlConfiguration, string dbName = "master");
        void doConfigureAppAction(ReqParams_AppSqlConfiguration _sqlConfiguration);
        Task doInstallAppAction(ReqParams_AppInstallationConfiguration _installationConfiguration);

        List<Model_UpdateInfos> doCheckForUpdates();
    }
}
