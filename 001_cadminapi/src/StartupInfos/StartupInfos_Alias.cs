/*
 * Groups the installed applications with a list of SQL instance names.
 */
using System.Collections.Generic;
using melvatra.Common.Models;

namespace cadmin_api.StartupInfos
{
    public class StartupInfos_Alias
    {
        public List<Model_App> mInstalledApps { get; set; }
        public List<string> mInstancesSql { get; set; }
    }
}
