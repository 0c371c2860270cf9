/*
 * Lists application versions available locally from local-repository.json in the installation
 * folder, creating it as an empty JSON object when missing. The file maps integer application IDs
 * to lists of versions, and both methods take the first version in a list as the app's version,
 * skipping IDs outside NORSATEC_APPLICATION_ID and empty lists.
 */
using melvatra.Common.Models;
using melvatra.Common.Utils.NorsatecLicenceUtils;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace cadmin_api.Helpers
{
    public class LocalAppRepositoryHelper
    {
        public static List<Model_App> GetAvailableAppsFromLocalRepository(Model_Params _appParams)
        {
            string LOCAL_REPOSITORY_FILE = Path.Combine(_appParams.INSTALLATION_DIR, "local-repository.json");
            if (!File.Exists(LOCAL_REPOSITORY_FILE))
            {
                // Creating an empty object means a first run yields no apps instead of a
                // missing-file error.
                File.WriteAllText(LOCAL_REPOSITORY_FILE, "{}" + System.Environment.NewLine);
            }
            string repositoryJSON = File.ReadAllText(LOCAL_REPOSITORY_FILE);
            // Keys must be integers: a key "3" holding two versions yields app 3 with the first
            // one's versionNumber when 3 is a defined ID, while a non-integer key makes
            // deserialization throw.
            Dictionary<int, List<UpdateVersion>> repository = JsonConvert.DeserializeObject<Dictionary<int, List<UpdateVersion>>>(repositoryJSON);

            List<Model_App> availableApps = new List<Model_App>();
            IcclNorsatecLicenceUtils _norsatecLicenceUtils = new cclNorsatecLicenceUtils();

            foreach (KeyValuePair<int, List<UpdateVersion>> app_id in repository)
            {
                // check that the property can be assignable to NORSATEC_APPLICATION_ID
                if (System.Enum.IsDefined(typeof(NORSATEC_APPLICATION_ID), app_id.Key))
                {
                    if (app_id.Value.Count > 0)
                    {
                        Model_App availableApp = new Model_App();
                        availableApp.APP_ID = (NORSATEC_APPLICATION_ID)app_id.Key;
                        availableApp.APP_VERSION = app_id.Value[0].versionNumber;
                        // The display name comes from the licence utilities, not from the
                        // repository file.
                        availableApp.APP_NAME = _norsatecLicenceUtils.doGetApplicationNameAction_cclNorsatecLicenceUtils((NORSATEC_APPLICATION_ID)app_id.Key);
                        availableApps.Add(availableApp);

                    }

                }
            }
            return availableApps;
        }

        /// <summary>
        /// Returns the first listed version for _appId, or null when the ID is absent, its list is
        /// empty, or the file was just created.
        /// </summary>
        public static string GetVersionAppFromLocalRepository(Model_Params _appParams, NORSATEC_APPLICATION_ID _appId)
        {
            string LOCAL_REPOSITORY_FILE = Path.Combine(_appParams.INSTALLATION_DIR, "local-repository.json");
            if (!File.Exists(LOCAL_REPOSITORY_FILE))
            {
                File.WriteAllText(LOCAL_REPOSITORY_FILE, "{}" + System.Environment.NewLine);
            }
            string repositoryJSON = File.ReadAllText(LOCAL_REPOSITORY_FILE);
            Dictionary<int, List<UpdateVersion>> repository = JsonConvert.DeserializeObject<Dictionary<int, List<UpdateVersion>>>(repositoryJSON);

            foreach (KeyValuePair<int, List<UpdateVersion>> app_id in repository)
            {
                // check that the property can be assignable to NORSATEC_APPLICATION_ID
                if (System.Enum.IsDefined(typeof(NORSATEC_APPLICATION_ID), app_id.Key))
                {
                    if (app_id.Value.Count > 0 && app_id.Key == (int)_appId)
                    {
                        return app_id.Value[0].versionNumber;
                    }

                }
            }

            return null;

        }
    }
}
