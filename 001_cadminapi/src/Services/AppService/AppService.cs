/*
 * Runs first-time installation, reconfiguration and update checks for the admin console.
 * Installation is one fixed sequence. It tests the SQL settings against master, checks the package
 * version against the running console and saves the uploaded zip under INSTALLATION_DIR/Uploads.
 * It then extracts the zip, validates its webapp and updateCenter layout, merges its Version.json
 * into local-repository.json and copies the extracted folder to a download folder. Last, it
 * creates the database, saves the connection string and stores the params row. Most helpers
 * rebuild the same Uploads/<version> path from the uploaded file name rather than receiving it,
 * and the saved connection-string file is what doCheckIfAppInstalled reads back.
 */
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Models;
using cadmin_api.QueryParams;
using cadmin_api.Services.AliasService;
using melvatra.Common.Exceptions;
using melvatra.Common.Utils.DbnConnectionUtils;
using norsatec_upload_lib;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using melvatra.Common.Models;
using cadmin_api.Exceptions;

namespace cadmin_api.Services.AppService
{
    public class AppService : IAppService
    {
        private readonly IUnitOfWork mUnitOfWork;
        private readonly IHostingEnvironment mHostingEnvironment;
        private readonly IcclDbnConnectionUtils mDbnConnectionUtils;
        /// <summary>
        /// Must equal the count of SOURCES_FILES. A folder passes only when its file count equals
        /// this and every listed name is present, which together means it holds exactly those six
        /// files, since names in one directory are distinct.
        /// </summary>
        private readonly int SOURCE_FILES_NUMBER = 6 ;
        private readonly List<string> SOURCES_FILES = new List<string> {
                "WebApi.deploy.cmd",
                "WebApi.deploy-readme.txt",
                "WebApi.Parameters.xml",
                "WebApi.SetParameters.xml",
                "WebApi.SourceManifest.xml",
                "WebApi.zip"
            };

        public AppService(IUnitOfWork _unitOfWork, IHostingEnvironment _env)
        {
            mUnitOfWork = _unitOfWork;
            mHostingEnvironment = _env;
            // Created here rather than injected; it supplies the path of the file that holds the
            // stored connection string.
            mDbnConnectionUtils = new cclDbnConnectionUtils();
        }

        /// <summary>
        /// Builds a connection string from the request for the given database (master by default)
        /// and passes it to CheckConnectionString; the builder is returned only after both helper
        /// calls complete.
        /// </summary>
        public SqlConnectionStringBuilder doTestSqlConfigurationAction(ReqParams_AppSqlConfiguration _sqlConfiguration, string dbName = "master")
        {
            SqlConnectionStringBuilder builder = AliasServiceUtils.TestSqlConfigurationAction(_sqlConfiguration, dbName);

            AliasServiceUtils.CheckConnectionString(builder);

            return builder;
        }

        /// <summary>
        /// Installed means the stored connection-string file exists and a connection built from its
        /// whole text opens.
        /// </summary>
        public bool doCheckIfAppInstalled()
        {
            string dbnPath = mDbnConnectionUtils.doGetDefaultDbnPathFile_cclDbnConnectionUtils(false);

            if (!File.Exists(dbnPath))
            {
                return false;
            }

            // Any exception, whether from reading the file, parsing the string or opening the
            // connection, is reported as not installed rather than thrown.
            try
            {
                string connectionString = File.ReadAllText(dbnPath);

                SqlConnection connection = new SqlConnection(connectionString);
                connection.Open();
                connection.Close();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Each step throws on failure and the steps run in order, so a refused or malformed
        /// package stops before the database is created or any connection string is written. The
        /// builder from the master test is handed on to database creation.
        /// </summary>
        public async Task doInstallAppAction(ReqParams_AppInstallationConfiguration _installationConfiguration)
        {
            //test our database settings
            SqlConnectionStringBuilder csBuilder = AliasServiceUtils.TestSqlConfigurationAction(_installationConfiguration, "master");
            // Runs before anything is written to disk, so an incompatible version is refused
            // without creating any folder.
            _doCheckIfUploadedPackageIsANorsatecPackage(_installationConfiguration);
            _doCheckIfInstallationDirExists(_installationConfiguration);
            string uploadedFullPath = _doUploadInstallationPackage(_installationConfiguration, _installationConfiguration.INSTALLATION_FILE);
            _doExtractUploadedNorsatecPackage(_installationConfiguration, uploadedFullPath);
            _doValidateWebAppFolder(_installationConfiguration);
            _doValidateUpdateCenterFolder(_installationConfiguration);
            _doImportFolder(_installationConfiguration);
            _doCreateInitialDatabase(_installationConfiguration,csBuilder);
            // The reset comes after the new connection string is saved and before the params row
            // is inserted through ParamsDao.
            mUnitOfWork.doResetDaos();
            _doCreateAbsParams(_installationConfiguration);
            // The params row names default_logo.png, which this step places in Uploads.
            doCopyDefaultLogo(_installationConfiguration);
        }

        /// <summary>
        /// Unlike installation, this tests the settings against the existing core database rather
        /// than master, then overwrites the stored connection string and resets the DAOs.
        /// </summary>
        public void doConfigureAppAction(ReqParams_AppSqlConfiguration _sqlConfiguration)
            {
            //test our database settings
            SqlConnectionStringBuilder csBuilder = AliasServiceUtils.TestSqlConfigurationAction(_sqlConfiguration, "ABS_NORSATEC_COREDB");
            //save it as coreDb connection
            _setDefaultConnectionString(csBuilder.ConnectionString);
            mUnitOfWork.doResetDaos();
        }

        public List<Model_UpdateInfos> doCheckForUpdates()
        {
            Model_Params abs_params = mUnitOfWork.ParamsDao.runQuery_doGetParams();
            // A missing params row means the console was never installed, so there is no
            // installation directory or console version to compare against.
            if (abs_params == null) throw new CustomInternalException(-1, "La console n'est pas installée.", new StackTrace().ToString());

            List<Model_App> existingApps = mUnitOfWork.AppDao.runQuery_doGetAppsAction(new QueryParams_App() { APPS_INSTALLED = true });
            // The console is added to the list as an extra app carrying the version from the
            // params row, so the same comparison below covers it too.
            Model_App coreApp = new Model_App() 
            {
                APP_ID = NORSATEC_APPLICATION_ID.NORSATEC_CORE,
                APP_NAME = "Console Administration",
                APP_VERSION = abs_params.CONSOLE_VERSION,
            };
            existingApps.Add(coreApp);

            string updateInfosFilePath = Path.Combine(abs_params.INSTALLATION_DIR, "NorsatecUpdates.json");

            if (!File.Exists(updateInfosFilePath)) throw new CustomInternalException(-1, "Le fichier de mise à jour est introuvable.", new StackTrace().ToString());

            List<Model_UpdateInfos> appsToBeUpdated = new List<Model_UpdateInfos>();

            // The file maps application IDs to update info; each entry's versionNumber is compared
            // with the installed version of the same app.
            Dictionary<NORSATEC_APPLICATION_ID, Model_UpdateInfos> updateInfos = JsonConvert.DeserializeObject<Dictionary<NORSATEC_APPLICATION_ID, Model_UpdateInfos>>(File.ReadAllText(updateInfosFilePath));

            foreach (var updateInfo in updateInfos)
            {
                var app = existingApps.FirstOrDefault(a => a.APP_ID == updateInfo.Key);

                // Entries for applications that are not installed are ignored.
                if (app != null)
                {
                    // System.Version compares component by component. Installed 1.2.0 against
                    // update 1.10.0 gives 1.2.0 < 1.10.0, so the update is listed, while equal
                    // versions are not. A string that does not parse as a Version throws.
                    var appUpdateVersion = new Version(updateInfo.Value.versionNumber);
                    var existingAppVersion = new Version(app.APP_VERSION);
                    if (existingAppVersion < appUpdateVersion)
                    {
                        appsToBeUpdated.Add(updateInfo.Value);
                    }
                }
            }

            return appsToBeUpdated;
        }
        /// <summary>
        /// Makes sure INSTALLATION_DIR/Data exists before the DAO installs the database, then
        /// stores the builder's connection string as the default one.
        /// </summary>
        private void _doCreateInitialDatabase(ReqParams_AppInstallationConfiguration _installationConfiguration,SqlConnectionStringBuilder _connectionStringBuilder) {
            string dataFolder = Path.Combine(_installationConfiguration.INSTALLATION_DIR, "Data");
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }

            //Create Database
            mUnitOfWork.AppDao.runQuery_doInstallAppDatabase(_installationConfiguration, _connectionStringBuilder, AppParams.APP_VERSION);
            _setDefaultConnectionString(_connectionStringBuilder.ConnectionString);
        }
        private void _doImportFolder(ReqParams_AppInstallationConfiguration _installationConfiguration)
        {
            // The package name carries its version: "2.3.0.zip" becomes "2.3.0" and the extracted
            // folder Uploads/2.3.0. A name without ".zip" makes LastIndexOf return -1 and
            // Substring throw, and a non-numeric name makes the Version constructor throw. The
            // other helpers derive the path the same way.
            string updateVersion = _installationConfiguration.INSTALLATION_FILE.FileName.Substring(0, _installationConfiguration.INSTALLATION_FILE.FileName.LastIndexOf(".zip"));
            Version version = new Version(updateVersion);
            string updateFilePath = Path.Combine(_installationConfiguration.INSTALLATION_DIR, "Uploads", version.ToString());
            string versionFile = Path.Combine(updateFilePath, "updateCenter", "Version.json");
            string versionData = File.ReadAllText(versionFile);
            Dictionary<int, List<melvatra.Common.Models.UpdateVersion>> appsVersions = JsonConvert.DeserializeObject<Dictionary<int, List<melvatra.Common.Models.UpdateVersion>>>(versionData);
            string localRepositoryFilePath = Path.Combine(_installationConfiguration.INSTALLATION_DIR, "local-repository.json");
            // An empty JSON object is written first, so the read below always finds a file and
            // starts from an empty dictionary.
            if (!File.Exists(localRepositoryFilePath))
            {
                File.WriteAllText(localRepositoryFilePath, "{}");
            }
            string localRepositoryData = File.ReadAllText(localRepositoryFilePath);
            Dictionary<int, List<melvatra.Common.Models.UpdateVersion>> localRepositoryModules = JsonConvert.DeserializeObject<Dictionary<int, List<melvatra.Common.Models.UpdateVersion>>>(localRepositoryData);
            // Each application key in the package replaces its whole version list in the local
            // repository. Keys found only in the local file are kept unchanged.
            foreach (KeyValuePair<int, List<melvatra.Common.Models.UpdateVersion>> appWithNewVersion in appsVersions)
            {
                if (localRepositoryModules.ContainsKey(appWithNewVersion.Key))
                {
                    localRepositoryModules[appWithNewVersion.Key] = appWithNewVersion.Value;
                }
                else
                {
                    localRepositoryModules.Add(appWithNewVersion.Key, appWithNewVersion.Value);
                }
            }
            string dataDestFolder = Path.Combine(_installationConfiguration.INSTALLATION_DIR, "NorsatecDownload");
            if (!Directory.Exists(dataDestFolder))
                Directory.CreateDirectory(dataDestFolder);
            // The copy happens before the merged repository is written, so if copying throws,
            // local-repository.json keeps its earlier content.
            _copyFolder(updateFilePath, dataDestFolder);
            File.WriteAllText(localRepositoryFilePath, JsonConvert.SerializeObject(localRepositoryModules));
        }
        /// <summary>
        /// Copies srcFolder as a named subfolder: Uploads/2.3.0 copied into the download folder
        /// gives &lt;download folder&gt;/2.3.0. Every nested directory is recreated first and every
        /// file is copied over any existing one, with paths mapped by replacing the srcFolder text
        /// inside each full path.
        /// </summary>
        private bool _copyFolder(string srcFolder, string destFolder)
        {
            string sub = new DirectoryInfo(srcFolder).Name;
            destFolder = Path.Combine(destFolder, sub);
            if (!Directory.Exists(destFolder)) Directory.CreateDirectory(destFolder);

            foreach (string dirPath in Directory.GetDirectories(srcFolder, "*",
                SearchOption.AllDirectories))
            Directory.CreateDirectory(dirPath.Replace(srcFolder, destFolder));

            foreach (string newPath in Directory.GetFiles(srcFolder, "*.*",
                SearchOption.AllDirectories))
                File.Copy(newPath, newPath.Replace(srcFolder, destFolder), true);
            return true;
        }
        /// <summary>
        /// Creates the installation directory when absent and turns any creation failure into the
        /// forbidden-directory error; otherwise returns true.
        /// </summary>
        private bool _doCheckIfInstallationDirExists(ReqParams_AppInstallationConfiguration _installationConfiguration)
        {
            if (!Directory.Exists(_installationConfiguration.INSTALLATION_DIR))
            {
                try
                {
                    Directory.CreateDirectory(_installationConfiguration.INSTALLATION_DIR);
                }
                catch (Exception ex)
                {
                    throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_DIR_FORBIDDEN, "Impossible de créer le répertoire d'installation.", ex.StackTrace);
                }
            }
            return true;


        }
        /// <summary>
        /// Requires updateCenter to hold at least one module folder and exactly one loose file,
        /// Version.json. Each module folder must be named after a SOFT_FOLDER member and pass
        /// _doValidateModuleFolder.
        /// </summary>
        private bool _doValidateUpdateCenterFolder(ReqParams_AppInstallationConfiguration _installationConfiguration)
        {

            string versionFileName = "Version.json";
            string updateVersion = _installationConfiguration.INSTALLATION_FILE.FileName.Substring(0, _installationConfiguration.INSTALLATION_FILE.FileName.LastIndexOf(".zip"));
            Version version = new Version(updateVersion);
            string mediaFolder = Path.Combine(_installationConfiguration.INSTALLATION_DIR, "Uploads");
            string updateFilePath = Path.Combine(mediaFolder, version.ToString());
            string updateCenterPath = Path.Combine(updateFilePath, "updateCenter");

            // Only the last path segment is kept, so modules are compared as bare folder names.
            List<string> modules = Directory.GetDirectories(updateCenterPath).Select(d => d.Substring(d.LastIndexOf(Path.DirectorySeparatorChar) + 1)).ToList();
            if (modules.Count == 0)
            {
                throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, AppServiceErrorMessages.ERR_APP_0008);
            }
            foreach (string module in modules)
            {
                // Enum.IsDefined with a string matches member names exactly, case included.
                if (!Enum.IsDefined(typeof(SOFT_FOLDER), module))
                {
                    throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, AppServiceErrorMessages.ERR_APP_0009);
                }
                _doValidateModuleFolder(updateCenterPath, module);
            }
            List<string> files=Directory.GetFiles(updateCenterPath).Select(d => d.Substring(d.LastIndexOf(Path.DirectorySeparatorChar) + 1)).ToList();
            if(files.Count!=1 || files.First() != versionFileName)
            {
                throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, AppServiceErrorMessages.ERR_APP_0010);
            }
            return true;
        }
        /// <summary>
        /// Each version folder under a module must hold exactly the six deployment files listed in
        /// SOURCES_FILES, and a module folder with no version folder is rejected.
        /// </summary>
        private bool _doValidateModuleFolder(string _updateCenterFolderPath,string _moduleName)
        {
            string _moduleFolder = Path.Combine(_updateCenterFolderPath, _moduleName);
            List<string> modulesVersions = Directory.GetDirectories(_moduleFolder).Select(d => d.Substring(d.LastIndexOf(Path.DirectorySeparatorChar) + 1)).ToList();
            if (modulesVersions.Count == 0)
            {
                throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, "Given directory is not accepted ! Level 2 : [MODULE NAME] must contains at least one version folder");
            }
            foreach (string version in modulesVersions)
            {
                string versionFolder= Path.Combine(_moduleFolder, version);
                List<string> versionFiles=Directory.GetFiles(versionFolder).Select(d => d.Substring(d.LastIndexOf(Path.DirectorySeparatorChar) + 1)).ToList();
                if (versionFiles.Count() != SOURCE_FILES_NUMBER) throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, "Given directory is not accepted ! Level 1 : [WebApp] must contains correct number of sources files");
                foreach (string sourceName in SOURCES_FILES)
                {
                    if (!versionFiles.Contains(sourceName))
                    {
                        throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, string.Format("Given directory is not accepted ! Level 3 : [MODULE VERSION] must contains correct sources files {0}", sourceName));
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The webapp folder must hold exactly the six SOURCES_FILES names at its top level; its
        /// subfolders are not looked at.
        /// </summary>
        private bool _doValidateWebAppFolder(ReqParams_AppInstallationConfiguration _installationConfiguration)
        {
            string updateVersion = _installationConfiguration.INSTALLATION_FILE.FileName.Substring(0, _installationConfiguration.INSTALLATION_FILE.FileName.LastIndexOf(".zip"));
            Version version = new Version(updateVersion);
            string mediaFolder = Path.Combine(_installationConfiguration.INSTALLATION_DIR, "Uploads");
            string updateFilePath = Path.Combine(mediaFolder, version.ToString());
            string webappFolder = Path.Combine(updateFilePath, "webapp");
            List<string> filesInWebAppFolder = Directory.GetFiles(webappFolder).Select(d => d.Substring(d.LastIndexOf(Path.DirectorySeparatorChar) + 1)).ToList();
            if (filesInWebAppFolder.Count() != SOURCE_FILES_NUMBER)
            {
                throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, AppServiceErrorMessages.ERR_APP_0006);
            }
            foreach (string sourceName in SOURCES_FILES)
            {
                if (!filesInWebAppFolder.Contains(sourceName))
                {
                    throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, AppServiceErrorMessages.ERR_APP_0007+" "+sourceName);
                }
            }
            return true;
        }

        /// <summary>
        /// The zip is extracted into Uploads itself, not into the version folder, so it must
        /// contain a top-level folder named after the version. Otherwise that folder does not exist
        /// afterwards and ERR_APP_0002 is raised.
        /// </summary>
        private bool _doExtractUploadedNorsatecPackage(ReqParams_AppInstallationConfiguration _installationConfiguration,string _uploadedFullPath)
        {
            string updateVersion = _installationConfiguration.INSTALLATION_FILE.FileName.Substring(0, _installationConfiguration.INSTALLATION_FILE.FileName.LastIndexOf(".zip"));
            Version version = new Version(updateVersion);
            string mediaFolder =  Path.Combine(_installationConfiguration.INSTALLATION_DIR, "Uploads");
            string updateFilePath = Path.Combine(mediaFolder, version.ToString());
            // An earlier extraction of the same version is removed and the folder recreated empty,
            // so files from a previous upload cannot collide with or remain beside the new ones.
            if (Directory.Exists(updateFilePath))
            {
                 Directory.Delete(updateFilePath,true);
                Directory.CreateDirectory(updateFilePath);
            }
            ZipFile.ExtractToDirectory(_uploadedFullPath, mediaFolder);
            if (!Directory.Exists(updateFilePath))
            {
                throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, AppServiceErrorMessages.ERR_APP_0002);
            }
            List<string> subFoldersInNewVersion = Directory.GetDirectories(updateFilePath).Select(d => d.Substring(d.LastIndexOf(Path.DirectorySeparatorChar) + 1)).ToList();
            // The version folder must contain exactly two subfolders, and they must be
            // updateCenter and webapp.
            if (subFoldersInNewVersion.Count != 2)
            {
                throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, AppServiceErrorMessages.ERR_APP_0004);
            }
            if (!subFoldersInNewVersion.Contains("updateCenter") || !subFoldersInNewVersion.Contains("webapp"))
            {
                throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN, AppServiceErrorMessages.ERR_APP_0005);
            }
            return true;
        }


        /// <summary>
        /// The package must share the console's major version and have an equal or higher minor
        /// version; build and revision are not compared. With the console at 2.3.0, packages 2.3.0
        /// and 2.5.1 pass, while 2.2.9 and 3.0.0 are refused.
        /// </summary>
        private bool _doCheckIfUploadedPackageIsANorsatecPackage(ReqParams_AppInstallationConfiguration _installationConfiguration)
        {
            string updateVersion = _installationConfiguration.INSTALLATION_FILE.FileName.Substring(0, _installationConfiguration.INSTALLATION_FILE.FileName.LastIndexOf(".zip"));
            Version versionSend = new Version(updateVersion);
            Version currentVersion = new Version(AppParams.APP_VERSION);
            if (currentVersion.Major != versionSend.Major || versionSend.Minor< currentVersion.Minor)
            {
                throw new CustomInternalException(CommonErrorCodes.ERR_INSTALLATION_CADMIN,
                    string.Format("La version du package uploadé ({0}) n'est pas compatible avec la version de la console installée ({1})", versionSend.ToString(), currentVersion.ToString()),
                    new StackTrace().ToString());
            }
            return true;
        }

        /// <summary>
        /// Stores the initial params row that doCheckForUpdates and AppTokenService read back:
        /// company name, installation directory, default logo file name and console version.
        /// </summary>
        private void _doCreateAbsParams(ReqParams_AppInstallationConfiguration _installationConfiguration)
        {
            Model_Params absParams = new Model_Params()
            {
                NOM_SOCIETE = _installationConfiguration.NOM_SOCIETE,
                INSTALLATION_DIR = _installationConfiguration.INSTALLATION_DIR,
                LOGO = "default_logo.png",
                CONSOLE_VERSION = AppParams.APP_VERSION
            };
            mUnitOfWork.ParamsDao.runQuery_doCreateParams(absParams);
        }

        /// <summary>
        /// Copies the bundled logo from the web root into Uploads only when the source exists and
        /// no logo is there yet. An existing logo is never replaced, and a missing source is
        /// skipped without error.
        /// </summary>
        private void doCopyDefaultLogo(ReqParams_AppInstallationConfiguration _installationConfiguration)
        {
            string mediasFolder = Path.Combine(_installationConfiguration.INSTALLATION_DIR, "Uploads");
            if (!Directory.Exists(mediasFolder)) Directory.CreateDirectory(mediasFolder);
            string logoFileDest = Path.Combine(mediasFolder, "default_logo.png");
            string logoFileToCopy = Path.Combine(mHostingEnvironment.WebRootPath, "res/default_logo.png");
            if (File.Exists(logoFileToCopy) && !File.Exists(logoFileDest)) File.Copy(logoFileToCopy, logoFileDest);
        }

        /// <summary>
        /// Saves the upload into INSTALLATION_DIR/Uploads under the name from its
        /// Content-Disposition header. Path.GetFileName drops any directory part of that name, and
        /// an older file with the same name is deleted first. The returned path is built here, not
        /// read back from the upload service.
        /// </summary>
        private string _doUploadInstallationPackage(ReqParams_AppInstallationConfiguration _installationConfiguration, IFormFile _installationFile)
        {

            //Création du dossier upload si nécessaire
            string installationMediaDir = Path.Combine(_installationConfiguration.INSTALLATION_DIR, "Uploads");
            if (!Directory.Exists(installationMediaDir))
            {
                Directory.CreateDirectory(installationMediaDir);
            }

            //on enregistre le fichier
            var installationFilename = Path.GetFileName(ContentDispositionHeaderValue
                .Parse(_installationFile.ContentDisposition)
                .FileName
                .Trim('"'));
            string fileDest = Path.Combine(installationMediaDir, installationFilename);
            if (File.Exists(fileDest))
            {
                File.Delete(fileDest);
            }

            // The upload is limited to .zip files of at most 300,000,000 bytes.
            UploadConfiguration uploadConfig = new UploadConfiguration()
            {
                destinationFile = installationMediaDir,
                allowedExtensions = new string[] { ".zip" },
                maxFileSize = 300000000, //300mo
                filename = installationFilename
            };
            NorsatecUpload.Service.doProcess(_installationFile, uploadConfig);

            return fileDest;
        }

        /// <summary>
        /// Overwrites the connection-string file with the raw string; this is the file whose text
        /// doCheckIfAppInstalled tries to open a connection with.
        /// </summary>
        private void _setDefaultConnectionString(string connectionString)
        {
            string dbnPath = mDbnConnectionUtils.doGetDefaultDbnPathFile_cclDbnConnectionUtils(true);
            System.IO.File.WriteAllText(dbnPath, connectionString);
        }
  
    }
}
