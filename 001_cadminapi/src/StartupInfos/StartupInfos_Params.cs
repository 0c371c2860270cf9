/*
 * Groups the parameters, the admin's user name and e-mail, whether any licence is installed, and
 * the installed applications.
 */
using System.Collections.Generic;
using melvatra.Common.Models;

namespace cadmin_api.StartupInfos
{
    public class StartupInfos_Params
    {
        public Model_Params mParams { get; set; }
        public string mAdminUsername { get; set; }
        public string mAdminEmail { get; set; }
        public bool mAtLeastOneLicenceInstalled { get; set; }
        public List<Model_App> mInstalledApps { get; set; }
    }
}
