/*
 * Manages application licences for a server: it validates licence keys against the company name
 * stored in parameters, installs or updates an application from an uploaded licence file, and
 * uninstalls it again. An install reads the uploaded file, checks the licence and its expiry, then
 * takes one of two paths. A first install provisions IIS and runs the deploy script, creates the
 * database alias records, runs the application's own installer, stores the app record and sets a
 * cache flag. A reinstall of a known app only adjusts the alias count and replaces the stored key.
 * Most read paths re-parse the stored key through doCheckLicenceAction, so a company-name mismatch
 * surfaces as an exception almost everywhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Exceptions;
using cadmin_api.Models;
using cadmin_api.QueryParams;
using cadmin_api.StartupInfos;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Memory;
using norsatec_keygen_lib.Models;
using norsatec_upload_lib;
using melvatra.Common.Exceptions;
using melvatra.Common.Libs.norsatec_application_lib;
using melvatra.Common.Models;
using melvatra.Common.Utils.NorsatecLicenceUtils;
using Microsoft.Web.Administration;
using cadmin_api.Helpers;
using Newtonsoft.Json;
using melvatra.Common.Utils.PermissionsUtils;

namespace cadmin_api.Services.LicenceService
{
    public class LicenceService : ILicenceService
    {
        private readonly IUnitOfWork mUnitOfWork;
        private readonly IMemoryCache mMemoryCache;
        /// <summary>
        /// Built directly in the constructor rather than injected, so every parse and
        /// application-name lookup in this class goes through the same concrete utility.
        /// </summary>
        private readonly IcclNorsatecLicenceUtils mNorsatecLicenceUtils;
        private readonly UserManager<Model_User> mUserManager;

        public LicenceService(IUnitOfWork _unitOfWork, IMemoryCache _memoryCache, UserManager<Model_User> userManager)
        {
            mUnitOfWork = _unitOfWork;
            mMemoryCache = _memoryCache;
            mUserManager = userManager;
            mNorsatecLicenceUtils = new cclNorsatecLicenceUtils();
        }

        /// <summary>
        /// Merges the installed apps with apps found in the local repository that are not installed
        /// yet, so each application appears once. Any app with a stored key gets its full licence
        /// details and has its keygen token cleared. Apps from the repository have no stored key,
        /// so they keep whatever licence fields the helper gave them. A company-name mismatch on
        /// any installed key makes the whole call throw.
        /// </summary>
        public StartupInfos_Licence doGetStartupInfosAction()
        {
            StartupInfos_Licence result = new StartupInfos_Licence();

            List<Model_App> installedApps = this.doGetInstalledAppsAction_Licence();
            List<NORSATEC_APPLICATION_ID> installedAppsIds = installedApps.Select(a => a.APP_ID).ToList();
            Model_Params appParams = mUnitOfWork.ParamsDao.runQuery_doGetParams();
            List<Model_App> availableApps = LocalAppRepositoryHelper.GetAvailableAppsFromLocalRepository(appParams);

            // Installed apps come first; repository apps are added only when their APP_ID is not
            // already in installedAppsIds.
            result.mInstalledApps = installedApps.Concat(availableApps.Where(a => !installedAppsIds.Contains(a.APP_ID))).ToList();
            result.mInstalledApps.ForEach(x =>
            {
                string licenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(x.APP_ID);
                if (!string.IsNullOrEmpty(licenceKey))
                {
                    x.LICENCE_INFOS = this.doCheckLicenceAction(licenceKey);
                    x.APP_KEYGEN_TOKEN = null;
                }
            });

            return result;
        }

        /// <summary>
        /// Returns every app record with a reduced licence object that carries only
        /// DATE_EXPIRATION. The keygen token is cleared. The key is parsed for every app, even when
        /// the stored key is empty, and a company-name mismatch on any app aborts the whole list.
        /// </summary>
        public List<Model_App> doGetInstalledAppsAction_Licence()
        {
            List<Model_App> lApps = mUnitOfWork.AppDao.runQuery_doGetAppsAction();
            lApps.ForEach((Model_App app) =>
            {
                string licenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(app.APP_ID);
                Licence_Model licence = doCheckLicenceAction(licenceKey);
                app.APP_KEYGEN_TOKEN = null;
                // A fresh Licence_Model is used instead of the parsed one, so only the expiry date
                // leaves this method.
                app.LICENCE_INFOS = new Licence_Model();
                app.LICENCE_INFOS.DATE_EXPIRATION = licence.DATE_EXPIRATION;
            });

            return lApps;
        }

        /// <summary>
        /// Throws when no app record exists for the id; otherwise parses and validates that app's
        /// stored key.
        /// </summary>
        public Licence_Model doGetLicenceOfApp(NORSATEC_APPLICATION_ID _appId)
        {
            Model_App app = mUnitOfWork.AppDao.runQuery_doGetAppAction(_appId);
            if (app == null)
                throw new CustomInternalException(
                    CommonErrorCodes.ERR_INSTALLATION_LICENCE_APP,
                    "L'opération a échouée: La licence de l'application a expirée.", new StackTrace().ToString());

            string licenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(app.APP_ID);

            return this.doCheckLicenceAction(licenceKey);
        }

        /// <summary>
        /// Upload variant: reads the .lic file's text via the installation directory from the
        /// parameters, then applies the same validation as the string overload.
        /// </summary>
        public async Task<Licence_Model> doCheckLicenceAction(IFormFile _licenceFile)
        {
            Model_Params appParams = mUnitOfWork.ParamsDao.runQuery_doGetParams();
            string licenceKey = await _readUploadedLicenceFile(appParams, _licenceFile);
            return this.doCheckLicenceAction(licenceKey);
        }

        /// <summary>
        /// Parses the key and accepts it only when its RAISON_SOCIALE equals the NOM_SOCIETE in the
        /// parameters, compared exactly and case-sensitively. Expiry is not checked here; callers
        /// that care compare DATE_EXPIRATION themselves.
        /// </summary>
        public Licence_Model doCheckLicenceAction(string _licenceKey)
        {
            Licence_Model licence = mNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(_licenceKey);
            Model_Params societeInfos = mUnitOfWork.ParamsDao.runQuery_doGetParams();
            if (licence.RAISON_SOCIALE != societeInfos.NOM_SOCIETE)
                throw new CustomInternalException(
                    CommonErrorCodes.ERR_INSTALLATION_LICENCE_APP,
                    "La licence ne correspond pas aux paramètres de la société.", new StackTrace().ToString());


            return licence;
        }

        /// <summary>
        /// Either returns true or throws; it never returns false. The comparison uses local time,
        /// and a licence whose expiry equals the current instant already counts as expired.
        /// </summary>
        public bool doCheckIfAppLicenceIsStillValid(NORSATEC_APPLICATION_ID _appId)
        {
            Licence_Model licence = this.doGetLicenceOfApp(_appId);
            DateTime today = DateTime.Now;
            if (licence.DATE_EXPIRATION <= today)
                throw new CustomInternalException(
                    CommonErrorCodes.ERR_INSTALLATION_LICENCE_APP,
                    "L'opération a échouée: La licence de l'application a expirée.", new StackTrace().ToString());

            return true;
        }

        /// <summary>
        /// Validation comes first: company name, then expiry against the moment of upload. Nothing
        /// is provisioned for an expired or foreign licence. For a new app the steps run in order:
        /// IIS setup, alias records, application installer, app record, then cache flag. A failure
        /// part-way leaves the earlier steps in place. For an existing app only the alias count and
        /// key are updated.
        /// </summary>
        public async Task<Model_App> doInstallLicenceAppAction(IFormFile _licenceFile)
        {
            Model_Params appParams = mUnitOfWork.ParamsDao.runQuery_doGetParams();
            string licenceKey = await _readUploadedLicenceFile(appParams, _licenceFile);
            var licenceDate = DateTime.Now;
            Licence_Model licence = this.doCheckLicenceAction(licenceKey);
            if (licence.DATE_EXPIRATION <= licenceDate)
                throw new CustomInternalException(
                    CommonErrorCodes.ERR_INSTALLATION_LICENCE_APP,
                    "La licence a expirée.");

            Model_App app = mUnitOfWork.AppDao.runQuery_doGetAppAction(licence.APPLICATION_ID);
            if (app == null)
            {
                // The IIS configuration entry is required even when running in Docker, because
                // this check runs before the environment test.
                if (!AppParams.IIS_APP_CONFIGS.ContainsKey(licence.APPLICATION_ID))
                    throw new CustomInternalException(
                        -1,
                        $"Aucune configuration IIS n'est associée à l'application {licence.APPLICATION_ID}", new StackTrace().ToString());

                // Inside Docker the IIS pool, application and deploy script are skipped entirely;
                // the alias, installer and record steps still run.
                if (!AppParams.InDockerEnvironment)
                {
                    IISApplication iisAppConfig = AppParams.IIS_APP_CONFIGS[licence.APPLICATION_ID];
                    _createIISPool(iisAppConfig.AppPoolName);
                    _createIISApp(iisAppConfig.SiteName, iisAppConfig.AppName, iisAppConfig.AppPhysicalPath, iisAppConfig.AppPoolName);
                    _installToIIS(appParams, licence);
                }

                _createAliasesRecords(licence);
                _installNorsatecSoftware(appParams, licence);
                app = _createAppRecord(appParams, licence, licenceKey);

                // check and update application cache licences
                _doUpdateLicenceInstallationCacheEntry();
            }
            else
            {
                // Reinstall path: may delete surplus disconnected aliases and revoke their
                // permissions, or add new ones, before the new key is stored.
                await _updateAliasesRecords(licence);
                app = _updateAppRecord(app, licence, licenceKey);
            }

            // Re-parses the key just saved on the record and then blanks it, so the returned
            // object carries licence details but not the raw key.
            app.LICENCE_INFOS = doCheckLicenceAction(app.APP_LICENCE_KEY);
            app.APP_LICENCE_KEY = null;

            return app;
        }

        /// <summary>
        /// Uninstall is refused while any alias of the app is connected. When a key is stored it
        /// must still pass the company-name check before the application's uninstaller runs, so a
        /// mismatched key blocks uninstall. Alias rows are deleted before the app record.
        /// </summary>
        public async Task doUninstallLicenceAppAction(NORSATEC_APPLICATION_ID _appId)
        {
            Model_App app = mUnitOfWork.AppDao.runQuery_doGetAppAction(_appId);
            if (app == null)
                throw new CustomInternalException(
                    CommonErrorCodes.ERR_INSTALLATION_LICENCE_APP,
                    "L'opération a échouée: La licence de l'application a expirée.");

            // Only connected aliases are counted; disconnected ones are removed below without
            // further checks.
            int countAliases = mUnitOfWork.AliasDao.runQuery_doGetAliases(new QueryParams_Alias()
            {
                APP_ID = app.APP_ID,
                IS_CONNECTED = true
            }).Count();
            if (countAliases > 0)
                throw new CustomInternalException(
                    CommonErrorCodes.ERR_INSTALLATION_LICENCE_APP,
                    "L'opération a échouée: Des bases sont liées à cette application.");

            string licenceKey = mUnitOfWork.AppDao.runQuery_doGetAppLicenceKeyAction(_appId);
            if (!string.IsNullOrEmpty(licenceKey))
            {
                Licence_Model licence = this.doCheckLicenceAction(licenceKey);
                Model_Params appParams = mUnitOfWork.ParamsDao.runQuery_doGetParams();
                _uninstallNorsatecSoftware(appParams, licence);
            }

            mUnitOfWork.AliasDao.runQuery_doDeleteAliasOfAppAction(_appId);
            mUnitOfWork.AppDao.runQuery_doDeleteAppAction(app);
        }

        /// <summary>
        /// Saves the upload under INSTALLATION_DIR/Uploads with a fixed name and returns its whole
        /// text content, then removes the file. Only the .lic extension is accepted, with a size
        /// limit of 100_000_000 passed to the upload library. The folder is created on first use.
        /// </summary>
        private async Task<String> _readUploadedLicenceFile(Model_Params _appParams, IFormFile _licenceFile)
        {
            string uploadFolderPath = Path.Combine(_appParams.INSTALLATION_DIR, "Uploads");

            if (!Directory.Exists(uploadFolderPath))
            {
                Directory.CreateDirectory(uploadFolderPath);
            }

            UploadConfiguration uploadConfig = new UploadConfiguration
            {
                destinationFile = uploadFolderPath,
                allowedExtensions = new[] { ".lic" },
                maxFileSize = 100_000_000,
                filename = $"licence.lic"
            };
            // The upload service returns the stored file name, which is combined with the folder
            // to read the saved file back.
            var fileName = NorsatecUpload.Service.doProcess(_licenceFile, uploadConfig);
            var filePath = Path.Combine(uploadFolderPath, fileName);
            var fileContent = System.IO.File.ReadAllText(filePath);
            System.IO.File.Delete(filePath);

            return fileContent;
        }

        /// <summary>
        /// The resolver picks an installer for the licence's application id. When it returns null
        /// the step is silently skipped and the install continues.
        /// </summary>
        private void _installNorsatecSoftware(Model_Params _appParams, Licence_Model _licence)
        {
            IcclNorsatecApplicationLib cclApp = Helpers.NorsatecApplicationLibResolver.NorsatecApplicationLibResolver.GetNorsatecApplicationLib(_licence.APPLICATION_ID);

            if (cclApp != null)
                cclApp.doInstallApplication();
        }

        /// <summary>
        /// Mirror of the install step: with no resolved library nothing is uninstalled and no error
        /// is raised.
        /// </summary>
        private void _uninstallNorsatecSoftware(Model_Params _appParams, Licence_Model _licence)
        {
            IcclNorsatecApplicationLib cclApp = Helpers.NorsatecApplicationLibResolver.NorsatecApplicationLibResolver.GetNorsatecApplicationLib(_licence.APPLICATION_ID);

            if (cclApp != null)
                cclApp.doUninstallApplication();
        }

        /// <summary>
        /// Guards against a duplicate record for the same APPLICATION_ID, then builds a record. The
        /// name comes from the licence utility and the version from the local repository, and the
        /// raw key is stored with it.
        /// </summary>
        private Model_App _createAppRecord(Model_Params _appParams, Licence_Model _licence, string _licenceKey)
        {
            Model_App app = mUnitOfWork.AppDao.runQuery_doGetAppAction(_licence.APPLICATION_ID);
            if (app != null)
                throw new CustomInternalException(
                    CommonErrorCodes.ERR_INSTALLATION_LICENCE_APP,
                    "L'application a déja été installée", new StackTrace().ToString());

            app = new Model_App
            {
                DATE_INSTALLATION = DateTime.Now,
                APP_ID = _licence.APPLICATION_ID,
                APP_NAME = mNorsatecLicenceUtils.doGetApplicationNameAction_cclNorsatecLicenceUtils(_licence.APPLICATION_ID),
                APP_VERSION = LocalAppRepositoryHelper.GetVersionAppFromLocalRepository(_appParams, _licence.APPLICATION_ID),
                APP_LICENCE_KEY = _licenceKey
            };

            mUnitOfWork.AppDao.runQuery_doCreateAppAction(app);
            return app;
        }

        /// <summary>
        /// Only the key and the update timestamp change; the name, version and installation date
        /// stay as first recorded.
        /// </summary>
        private Model_App _updateAppRecord(Model_App _app, Licence_Model _licence, string _licenceKey)
        {
            _app.APP_LICENCE_KEY = _licenceKey;
            _app.DATE_MAJ = DateTime.Now;
            mUnitOfWork.AppDao.runQuery_doUpdateLicenceKeyAppAction(_app);

            return _app;
        }

        /// <summary>
        /// Fills the gap between the existing aliases and the licensed count, numbering names from
        /// the next index. For example, with 2 existing aliases and NOMBRE_BASE 5, i runs 2 to 4
        /// and creates "Base 3", "Base 4" and "Base 5". With equal counts the list passed to the
        /// DAO is empty, and with more existing aliases than allowed it throws.
        /// </summary>
        private void _createAliasesRecords(Licence_Model _licence)
        {
            // recupérer les bases existantes
            List<Model_Alias> appExistantAliases = mUnitOfWork.AliasDao.runQuery_doGetAliases(
                new QueryParams_Alias { APP_ID = _licence.APPLICATION_ID }
            );

            if (appExistantAliases.Count <= _licence.NOMBRE_BASE)
            {
                List<Model_Alias> newAppAliases = new List<Model_Alias>();
                for (int i = appExistantAliases.Count; i < _licence.NOMBRE_BASE; i++)
                {
                    Model_Alias alias = new Model_Alias();
                    alias.GUID = Guid.NewGuid().ToString();
                    alias.NOM_BASE = $"Base {i + 1}";
                    alias.DATE_CREATION = DateTime.Now;
                    alias.APP_ID = _licence.APPLICATION_ID;

                    newAppAliases.Add(alias);
                }

                mUnitOfWork.AliasDao.runQuery_doCreateAliasesAction(newAppAliases);
            }
            else
            {
                throw new CustomInternalException(
                    CommonErrorCodes.ERR_INSTALLATION_LICENCE_APP,
                    "L'opération a échouée: La nouvelle licence ne peut avoir moins de bases autorisées que la licence installée.", new StackTrace().ToString());
            }
        }

        /// <summary>
        /// Brings the alias count in line with a replacement licence. Example: 5 existing aliases
        /// and NOMBRE_BASE 3 gives countOfRevokeAlias 2. With only 1 disconnected alias it throws
        /// asking for 1 more disconnection. With 4 disconnected aliases the last 2 in query order
        /// are revoked and deleted. Equal counts change nothing.
        /// </summary>
        private async Task _updateAliasesRecords(Licence_Model _licence)
        {
            // recupérer les bases existantes
            List<Model_Alias> appExistantAliases = mUnitOfWork.AliasDao.runQuery_doGetAliases(
                new QueryParams_Alias { APP_ID = _licence.APPLICATION_ID }
            );
            // Connected aliases are never removed; only disconnected ones can cover the reduction.
            if (_licence.NOMBRE_BASE < appExistantAliases.Count) // CAS : Réduction du nombre de bases autorisée
            {
                var disconnectedAliases = appExistantAliases.Where(alias => !alias.IS_CONNECTED).ToList();
                int countOfRevokeAlias = appExistantAliases.Count - _licence.NOMBRE_BASE;
                if (disconnectedAliases.Count < countOfRevokeAlias)
                {
                    throw new CustomInternalException(
                        -1, string.Format(
                            "Veuillez déconnecter au moins {0} alias avant de pouvoir mettre à jour la licence.", (countOfRevokeAlias - disconnectedAliases.Count).ToString()),
                            new StackTrace().ToString());
                }

                // Si le nombre d'alias disconnecte est éguale au nombre à revoke alors je revoke toutes les permission et delete toutes, sinon je garde les premier .
                // 20 / 07 validation client :  on doit revoke uniquement le nombre de licence.Exemple 5 licences 3 bdd.Si on veut 3 licences on revoke 2 bdd.
                disconnectedAliases = disconnectedAliases.TakeLast(countOfRevokeAlias).ToList();

                foreach (var alias in disconnectedAliases)
                {
                    // Permissions are revoked from users before the alias row is deleted, while
                    // the alias data is still available to resolve its permissions.
                    await _doRevokeAliasPermissionsToUsersAction(_licence, alias);
                    mUnitOfWork.AliasDao.runQuery_doDeleteAliasAction(alias);
                }
            }
            else if (_licence.NOMBRE_BASE > appExistantAliases.Count) // CAS : augmentaton du nombre de bases autorisée
            {
                // Same numbering as _createAliasesRecords: new names continue from the current
                // count, so 3 existing aliases and a licence for 4 adds only "Base 4".
                List<Model_Alias> newAppAliases = new List<Model_Alias>();
                for (int i = appExistantAliases.Count; i < _licence.NOMBRE_BASE; i++)
                {
                    Model_Alias alias = new Model_Alias();
                    alias.GUID = Guid.NewGuid().ToString();
                    alias.NOM_BASE = $"Base {i + 1}";
                    alias.DATE_CREATION = DateTime.Now;
                    alias.APP_ID = _licence.APPLICATION_ID;

                    newAppAliases.Add(alias);
                }

                mUnitOfWork.AliasDao.runQuery_doCreateAliasesAction(newAppAliases);
            }
        }

        /// <summary>
        /// Builds the list of permission codes tied to this alias and strips them from every user.
        /// Core app permissions are kept only if they have no APP_OPTION or one listed in the
        /// licence's CONNECTEUR_IDS, compared as ints. They must also have no NOM_SOCIETE or one
        /// equal to the licence's RAISON_SOCIALE. GetAliasPermission then narrows the filtered list
        /// to the alias.
        /// </summary>
        private async Task _doRevokeAliasPermissionsToUsersAction(Licence_Model _licence, Model_Alias alias)
        {
            IcclNorsatecPermissionsUtils permissionsUtils = new cclNorsatecPermissionsUtils();
            List<Model_Permission> norsatecAppPermissions = permissionsUtils.doGetCoreAppPermissions(alias.APP_ID);
            norsatecAppPermissions = norsatecAppPermissions.Where(permission =>
                                                                    (
                                                                       permission.APP_OPTION == null ||
                                                                       (permission.APP_OPTION != null &&
                                                                         _licence.CONNECTEUR_IDS.FindIndex(connecteurId => (int)connecteurId == (int)permission.APP_OPTION) != -1)
                                                                    ) &&
                                                                    (
                                                                      string.IsNullOrEmpty(permission.NOM_SOCIETE) ||
                                                                      (!string.IsNullOrEmpty(permission.NOM_SOCIETE) &&
                                                                       permission.NOM_SOCIETE == _licence.RAISON_SOCIALE)
                                                                    )
                                                                 ).ToList();

            List<Model_Permission> aliasPermissions = permissionsUtils.GetAliasPermission(alias, norsatecAppPermissions);

            var codesPermission = aliasPermissions.Select(x => x.CODE_PERMISSION).ToList();

            List<Model_User> users = await mUnitOfWork.UserDao.GetAllUsers();

            // Each user's code list is filtered and saved through the DAO; users holding none of
            // the codes are still saved.
            users.ForEach(async user =>
            {
                user.CODES_PERMISSIONS = user.CODES_PERMISSIONS.Where(x => !codesPermission.Contains(x)).ToList();
                await mUnitOfWork.UserDao.UpdateAsync(user, CancellationToken.None);
            });
        }

        /// <summary>
        /// Creates the pool only when none with this name exists; an existing pool keeps its
        /// settings. An empty ManagedRuntimeVersion means no managed code. A zero idle timeout and
        /// a zero periodic restart time turn off idle shutdown and timed recycling, and
        /// AlwaysRunning starts the pool with IIS.
        /// </summary>
        private void _createIISPool(string _appPoolName)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                ApplicationPool iisAppPool = serverManager.ApplicationPools[_appPoolName];
                if (iisAppPool == null)
                {
                    iisAppPool = serverManager.ApplicationPools.Add(_appPoolName);
                    iisAppPool.ManagedRuntimeVersion = "";
                    iisAppPool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
                    iisAppPool.ProcessModel.IdleTimeout = TimeSpan.Zero;
                    iisAppPool.StartMode = StartMode.AlwaysRunning;
                    iisAppPool.Recycling.PeriodicRestart.Time = TimeSpan.Zero;

                    serverManager.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Ensures the site and the application exist, then binds the application to the given
        /// pool. The binding is reapplied and committed even when the application already existed.
        /// </summary>
        private void _createIISApp(string _siteName, string _appName, string _appPhysicalPath, string _appPoolName)
        {
            using (ServerManager serverManager = new ServerManager())
            {
                Site iisSite = serverManager.Sites[_siteName];

                // A missing site is created from the AppParams site name, path and port, not from
                // _siteName.
                if (iisSite == null)
                {
                    iisSite = serverManager.Sites.Add(
                        AppParams.IIS_SITE_NAME,
                        AppParams.IIS_SITE_PHYSICAL_PATH,
                        AppParams.IIS_SITE_PORT
                    );
                }

                string appPath = $"/{_appName}";
                // Applications are matched by their virtual path, which is the name prefixed with
                // "/".
                Microsoft.Web.Administration.Application iisApp = iisSite.Applications.Where(a => a.Path == appPath).FirstOrDefault();

                if (iisApp == null)
                {
                    if (!Directory.Exists(_appPhysicalPath))
                        Directory.CreateDirectory(_appPhysicalPath);

                    iisApp = iisSite.Applications.Add($"/{_appName}", _appPhysicalPath);
                    // preloadEnabled lets IIS start the application without waiting for a first
                    // request, alongside the AlwaysRunning pool.
                    iisApp.SetAttributeValue("preloadEnabled", true); // application preloading
                }

                iisApp.ApplicationPoolName = _appPoolName;
                serverManager.CommitChanges();
            }
        }

        /// <summary>
        /// Locates the deploy script from the first version entry for this application in
        /// local-repository.json and runs it elevated with "/Y", blocking until it exits. The
        /// dictionary lookup throws when the application id has no entry, and First throws on an
        /// empty list. A missing script raises the custom exception.
        /// </summary>
        private void _installToIIS(Model_Params _appParams, Licence_Model _licence)
        {
            string localRepositoryJsonPath = Path.Combine(_appParams.INSTALLATION_DIR, "local-repository.json");
            string localRepositoryJsonString = File.ReadAllText(localRepositoryJsonPath);
            var appLocalRepository = JsonConvert.DeserializeObject<Dictionary<int, List<UpdateVersion>>>(localRepositoryJsonString);
            var versionList = appLocalRepository[(int)_licence.APPLICATION_ID];
            var updateConfig = versionList.First();
            string ftpFolderPath = updateConfig.ftpFolderPath.Replace("*", string.Empty).Replace('/', Path.DirectorySeparatorChar);
            string deployCmdFile = Path.Combine(_appParams.INSTALLATION_DIR, $"NorsatecDownload{ftpFolderPath}WebApi.deploy.cmd");
            string args = $"/Y";

            if (File.Exists(deployCmdFile))
            {
                // UseShellExecute is needed for the "runas" verb, which is also why output
                // redirection stays off.
                var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = deployCmdFile,
                    Arguments = args,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false,
                    UseShellExecute = true,
                    Verb = "runas" // run elevated 
                });

                using (proc)
                {
                    proc.WaitForExit();
                    var result = proc.ExitCode;
                    proc.Close();
                }
            }
            else
                throw new CustomInternalException(-1, $"Le fichier d'installation de l'application {_licence.APPLICATION_ID} est introuvable.", new StackTrace().ToString());
        }

        /// <summary>
        /// Sets LICENCE_INSTALLATION_CHECK to true after a new install. The entry is dropped after
        /// one hour without access or one day after being set, whichever comes first, and High
        /// priority makes it less likely to be evicted under memory pressure.
        /// </summary>
        private void _doUpdateLicenceInstallationCacheEntry()
        {
            MemoryCacheEntryOptions cacheEntryOptions = new MemoryCacheEntryOptions()
                .SetAbsoluteExpiration(DateTime.Now.AddDays(1))
                .SetPriority(CacheItemPriority.High)
                .SetSlidingExpiration(TimeSpan.FromHours(1));

            mMemoryCache.Set("LICENCE_INSTALLATION_CHECK", true, cacheEntryOptions);
        }
    }
}
