/*
 * Contract for licences: startup info, installed apps, an app's licence, checking a licence from
 * an uploaded file or a key string, testing whether an app's licence is still valid, and
 * installing or uninstalling an app from a licence. AuthController reads DATE_EXPIRATION and
 * NOMBRE_POSTE from doGetLicenceOfApp.
 */
using cadmin_api.StartupInfos;
using melvatra.Common.Models;
using norsatec_keygen_lib.Models;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cadmin_api.Services.LicenceService
{
    public interface ILicenceService
    {
        StartupInfos_Licence doGetStartupInfosAction();
        List<Model_App> doGetInstalledAppsAction_Licence();
        Licence_Model doGetLicenceOfApp(NORSATEC_APPLICATION_ID _appId);

        Task<Licence_Model> doCheckLicenceAction(IFormFile _licenceFile);
        Licence_Model doCheckLicenceAction(string _licenceKey);
        bool doCheckIfAppLicenceIsStillValid(NORSATEC_APPLICATION_ID _appId);
        Task<Model_App> doInstallLicenceAppAction(IFormFile _licenceFile);
        Task doUninstallLicenceAppAction(NORSATEC_APPLICATION_ID _appId);
    }
}
