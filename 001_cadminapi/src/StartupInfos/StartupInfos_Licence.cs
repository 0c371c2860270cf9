/*
 * Holds the list of installed applications.
 */
using System.Collections.Generic;
using melvatra.Common.Models;

namespace cadmin_api.StartupInfos
{
    public class StartupInfos_Licence
    {
        public List<Model_App> mInstalledApps { get; set; }
    }
}
