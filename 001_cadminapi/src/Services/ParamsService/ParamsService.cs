/*
 * Manages the application's single settings row and its admin account. Each save reads the row
 * through the unit of work and overlays the stored SMTP password. It then changes one group of
 * fields, writes the whole row back, and blanks sensitive fields before returning it to the API.
 * Startup info combines the formatted settings, the admin user name and email, whether any app is
 * installed, and the licence service's installed app list. The admin account is found by a fixed
 * user name, and the company logo lives in the installation directory's Uploads folder.
 */
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Exceptions;
using cadmin_api.QueryParams;
using cadmin_api.Services.LicenceService;
using cadmin_api.StartupInfos;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using melvatra.Common.Utils.EmailUtils;
using norsatec_upload_lib;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace cadmin_api.Services.ParamsService
{
    public class ParamsService : IParamsService
    {
        private IUnitOfWork mUnitOfWork;
        private readonly UserManager<Model_User> mUserManager;
        private readonly IHostEnvironment mHostingEnvironment;
        private readonly ILicenceService mLicenceService;

        public ParamsService(IUnitOfWork _unitOfWork, UserManager<Model_User> _userManager, IHostEnvironment _environment, ILicenceService _licenceService)
        {
            mUnitOfWork = _unitOfWork;
            mUserManager = _userManager;
            mHostingEnvironment = _environment;
            mLicenceService = _licenceService;
        }

        /// <summary>
        /// The settings pass through _FormatParamsForApi, so mParams carries no installation
        /// directory, SMTP password or logo, and it is null when no settings row exists yet. The
        /// admin lookup throws if the account is missing, so the whole call fails rather than
        /// returning partial startup info.
        /// </summary>
        public async Task<StartupInfos_Params> doGetStartupInfosAction_Params()
        {
            StartupInfos_Params startupInfos = new StartupInfos_Params();
            startupInfos.mParams = _FormatParamsForApi(_doGetParamsAction_Params());
            Model_User adminUser = await _RetrieveAdminUser();
            startupInfos.mAdminUsername = adminUser.UserName;
            startupInfos.mAdminEmail = adminUser.Email;
            // Any app flagged as installed counts; the same query blocks company-name changes
            // further down.
            startupInfos.mAtLeastOneLicenceInstalled = mUnitOfWork.AppDao.runQuery_doGetAppsAction(new QueryParams_App() {APPS_INSTALLED=true}).Count() > 0;
            startupInfos.mInstalledApps = mLicenceService.doGetInstalledAppsAction_Licence();

            return startupInfos;
        }

        /// <summary>
        /// Looks the admin up by its fixed user name. A missing account throws with the
        /// update-not-permitted code, and this stops startup info, the password change and the
        /// email change alike.
        /// </summary>
        private async Task<Model_User> _RetrieveAdminUser()
        {
            Model_User admin = await mUnitOfWork.UserDao.FindByNameAsync("norsatecAdmin", CancellationToken.None);
            if (admin==null)
                throw new CustomInternalException(CommonErrorCodes.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED,
                    ParamsServiceErrorMessages.ERR_PARAMS_NO_ADMIN_USER_FOUND_CODE, new StackTrace().ToString());

            return admin;
        }

        /// <summary>
        /// Reads the unformatted row, so INSTALLATION_DIR and LOGO are still present here. With
        /// installation directory D and LOGO x.png, the result is D/Uploads/x.png; an empty LOGO
        /// gives null.
        /// </summary>
        public string doGetLogoSocietePathAction_Params()
        {
            Model_Params appParams = _doGetParamsAction_Params();
            if (string.IsNullOrEmpty(appParams.LOGO))
                return null;

            return Path.Combine(appParams.INSTALLATION_DIR, "Uploads", appParams.LOGO);

        }

        /// <summary>
        /// The file is stored before the row is saved. LOGO takes whatever name the upload call
        /// returns, and formatting happens only after the save so the blanked fields are not
        /// written back.
        /// </summary>
        public Model_Params doSaveLogoSocieteAction_Params(IFormFile _logoFile)
        {
            Model_Params appParams = _doGetParamsAction_Params();
            if (appParams==null)
                throw new CustomInternalException(CommonErrorCodes.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED, 
                    ParamsServiceErrorMessages.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED_CODE, new StackTrace().ToString());

            appParams.LOGO = _UploadLogoSocieteFile(appParams, _logoFile);
            mUnitOfWork.ParamsDao.runQuery_doUpdateParams(appParams);
            return _FormatParamsForApi(appParams);
        }


        /// <summary>
        /// Yields null when no settings row exists, which every save turns into an
        /// update-not-permitted exception. The SMTP password comes from a separate query.
        /// </summary>
        private Model_Params _doGetParamsAction_Params()
        {
            Model_Params appParams = mUnitOfWork.ParamsDao.runQuery_doGetParams();
            // The row is written back whole, so the stored SMTP password is carried along.
            if (appParams != null)
                appParams.SMTP_PASSWORD = mUnitOfWork.ParamsDao.runQuery_doGetSMTPPassword();
            return appParams;
        }

        /// <summary>
        /// Only the three company contact fields and the modification time change; the request's
        /// TELEPHONE_SOCIETE maps onto TELEPHONE. The timestamp is local server time.
        /// </summary>
        public Model_Params doSaveParamsSocieteAction_Params(ReqParams_ParamsSociete _reqParams)
        {
            Model_Params appParams = _doGetParamsAction_Params();
            if (appParams == null)
                throw new CustomInternalException(CommonErrorCodes.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED,
                    ParamsServiceErrorMessages.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED_CODE, new StackTrace().ToString());

            appParams.EMAIL_SOCIETE = _reqParams.EMAIL_SOCIETE;
            appParams.ADRESSE_GEOGRAPHIQUE = _reqParams.ADRESSE_GEOGRAPHIQUE;
            appParams.TELEPHONE = _reqParams.TELEPHONE_SOCIETE;
            appParams.DATE_MODIFICATION = DateTime.Now;
            mUnitOfWork.ParamsDao.runQuery_doUpdateParams(appParams);
            return _FormatParamsForApi(appParams);
        }

        /// <summary>
        /// Updates the trigger check frequency, the notification address list and the automatic
        /// trigger reactivation flag, stamping local time as in the other saves.
        /// </summary>
        public Model_Params doSaveParamsEdiTraceAction_Params(ReqParams_ParamsEditrace _reqParams)
        {
            Model_Params appParams = _doGetParamsAction_Params();
            if (appParams == null)
                throw new CustomInternalException(CommonErrorCodes.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED,
                    ParamsServiceErrorMessages.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED_CODE, new StackTrace().ToString());

            appParams.FREQUENCE_VERIFICATION_TRIGGERS = _reqParams.FREQUENCE_VERIFICATION_TRIGGERS;
            appParams.NOTIFICATION_EMAILS = _reqParams.NOTIFICATION_EMAILS;
            appParams.REACTIVATION_AUTO_TRIGGERS = _reqParams.REACTIVATION_AUTO_TRIGGERS;
            appParams.DATE_MODIFICATION = DateTime.Now;
            mUnitOfWork.ParamsDao.runQuery_doUpdateParams(appParams);
            return _FormatParamsForApi(appParams);
        }

        /// <summary>
        /// The extension must equal ".jpg" or ".png" exactly as Path.GetExtension returns it, and
        /// the array lookup is case-sensitive. For example, "logo.PNG" yields ".PNG" and throws,
        /// and "logo.jpeg" yields ".jpeg" and throws too.
        /// </summary>
        private string _UploadLogoSocieteFile(Model_Params _appParams, IFormFile _logoFile)
        {
            string[] AllowedFileExtensions = { ".jpg", ".png" };

            string extension = Path.GetExtension(_logoFile.FileName);
            if (!AllowedFileExtensions.Contains(extension))
                throw new CustomInternalException(CommonErrorCodes.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED, 
                    ParamsServiceErrorMessages.ERR_PARAMS_UPLOAD_LOGO_FORMAT_INVALID_CODE, new StackTrace().ToString());

            // This is the Uploads folder, not a file path; the upload library receives it as its
            // destination.
            string destinationFile = Path.Combine(_appParams.INSTALLATION_DIR, "Uploads");
            //Delete current logo if any
            if (!string.IsNullOrEmpty(_appParams.LOGO))
            {
                string currentLogoPath = Path.Combine(destinationFile, _appParams.LOGO);
                // The previous logo is removed before the new file is written, and only when both
                // a stored name and an existing file are present.
                if (File.Exists(currentLogoPath))
                {
                    File.Delete(currentLogoPath);
                }
            }

            //Saving file on FS
            norsatec_upload_lib.UploadConfiguration uploadConfig = new norsatec_upload_lib.UploadConfiguration();
            uploadConfig.destinationFile = destinationFile;
            return norsatec_upload_lib.NorsatecUpload.Service.doProcess(_logoFile, uploadConfig);
        }

        private Model_Params _FormatParamsForApi(Model_Params _appParams)
        {
            // This clears INSTALLATION_DIR, SMTP_PASSWORD and LOGO on the same object it returns.
            // Callers must therefore save before formatting, or the blanks would be written back.
            // No settings row yet (a fresh install) gives null.
            if (_appParams == null)
                return null;
            _appParams.INSTALLATION_DIR = null;
            _appParams.SMTP_PASSWORD = null;
            _appParams.LOGO = null;

            return _appParams;
        }

        /// <summary>
        /// The steps run in order: fetch the admin, validate, hash the new password with the user
        /// manager's hasher, and store it through the user DAO. Every validation failure throws, so
        /// nothing is hashed or saved unless all checks pass.
        /// </summary>
        public async Task doSaveParamsSecurityAction_Params(ReqParams_ParamsSecurity _reqParams)
        {
            Model_User adminUser = await _RetrieveAdminUser();
            await _ValidateChangePasswordUser(adminUser, _reqParams.OLD_PASSWORD, _reqParams.NEW_PASSWORD, _reqParams.CONFIRM_PASSWORD);
            adminUser.PasswordHash = mUserManager.PasswordHasher.HashPassword(adminUser, _reqParams.NEW_PASSWORD);
            await mUnitOfWork.UserDao.UpdatePasswordAsync(adminUser, CancellationToken.None);
        }

        /// <summary>
        /// Checks run in this order: the new password must equal its confirmation by exact string
        /// comparison, then the old password must match the stored hash, then the new password must
        /// pass the Identity rules. Failures throw with code -1 and a French message, so the true
        /// result carries no information.
        /// </summary>
        private async Task<bool> _ValidateChangePasswordUser(Model_User _user, string _oldPassword, string _newPassword, string _confirmNewPassword)
        {
            if (_newPassword != _confirmNewPassword)
                throw new CustomInternalException(-1,
                    "Les mots de passe ne correspondent pas.", new StackTrace().ToString());

            bool checkOldPasswordResult = await mUserManager.CheckPasswordAsync(_user, _oldPassword);
            if (!checkOldPasswordResult)
                throw new CustomInternalException(-1,
                    "L'ancien mot de passe saisie ne correspond pas.", new StackTrace().ToString());

            await _ValidatePasswordUser(_user, _newPassword);

            return true;
        }

        private async Task<bool> _ValidatePasswordUser(Model_User _user, string _password)
        {
            // PasswordValidator reads its rules from the user manager's password options, so
            // length and character-class requirements follow that configuration. All error
            // descriptions are joined with spaces into one exception message.
            PasswordValidator<Model_User> passwordValidator = new PasswordValidator<Model_User>();
            IdentityResult resultPasswordValidation = await passwordValidator.ValidateAsync(mUserManager, _user, _password);
            if (!resultPasswordValidation.Succeeded)
            {
                throw new CustomInternalException(-1, 
                    String.Join(' ', resultPasswordValidation.Errors.Select(e => e.Description).ToList()),
                    new StackTrace().ToString());
            }
            return true;
        }

        /// <summary>
        /// Host, port, user name and notification address always take the request values.
        /// </summary>
        public Model_Params doSaveParamsEmailAction_Params(ReqParams_ParamsEmail _reqParams)
        {
            Model_Params appParams = _doGetParamsAction_Params();

            if (appParams == null)
                throw new CustomInternalException(CommonErrorCodes.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED, 
                    ParamsServiceErrorMessages.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED_CODE, new StackTrace().ToString());

            appParams.SMTP_HOST = _reqParams.SMTP_HOST;
            appParams.SMTP_PORT = _reqParams.SMTP_PORT;
            appParams.SMTP_USERNAME = _reqParams.SMTP_USERNAME;
            // Because _doGetParamsAction_Params has already loaded the stored password, an empty
            // request value keeps that password when the row is written back instead of erasing
            // it.
            if (!string.IsNullOrEmpty(_reqParams.SMTP_PASSWORD))    //Only update password if valued
                appParams.SMTP_PASSWORD = _reqParams.SMTP_PASSWORD;
            appParams.EMAIL_NOTIFICATION = _reqParams.EMAIL_NOTIFICATION;
            appParams.DATE_MODIFICATION = DateTime.Now;
            mUnitOfWork.ParamsDao.runQuery_doUpdateParams(appParams);
            return _FormatParamsForApi(appParams);
        }

        /// <summary>
        /// Builds an email configuration from the stored host, port and user name plus the stored
        /// password. It then sends the test-email.cshtml template to the EMAIL_NOTIFICATION
        /// address, with the company name bound as SOCIETE. Any sending error propagates to the
        /// caller.
        /// </summary>
        public async Task doTestSMTPConfigAction_Params()
        {
            //Retrieve SMTP config from db (including decrypted SMTP Password) to send test email
            Model_Params appParams = _doGetParamsAction_Params();
            string smtpPassword = mUnitOfWork.ParamsDao.runQuery_doGetSMTPPassword();
            cclEmailConfig emailConfig = new cclEmailConfig();
            emailConfig.SMTP_HOST = appParams.SMTP_HOST;
            emailConfig.SMTP_PORT = appParams.SMTP_PORT;
            emailConfig.SMTP_USERNAME = appParams.SMTP_USERNAME;
            emailConfig.SMTP_PASSWORD = smtpPassword;

            // The email utility receives this service's assembly together with the configuration.
            IcclEmailUtils emailUtils = new cclEmailUtils(GetType().Assembly, emailConfig);
            
            Dictionary<string, object> emailParams = new Dictionary<string, object>()
            {
                {"SOCIETE", appParams.NOM_SOCIETE }
            };

            await emailUtils.doSendEmailAction_cclEmailUtils(appParams.EMAIL_NOTIFICATION,
                "Email de test de configuration SMTP", "test-email.cshtml", emailParams);
        }

        /// <summary>
        /// Validation runs before the admin is loaded, so an invalid or taken address fails without
        /// touching the account. Identity update errors are joined into one message under code -1.
        /// </summary>
        public async Task doSaveAdminEmailAction_Params(string _email)
        {
            await _doValidateAdminEmailBeforeSaveAction(_email);

            Model_User adminUser = await _RetrieveAdminUser();
            adminUser.Email = _email;

            var result = await mUserManager.UpdateAsync(adminUser);
            if (!result.Succeeded)
            {
                throw new CustomInternalException(-1, 
                    String.Join(' ', result.Errors.Select(e => e.Description).ToList()),
                    new StackTrace().ToString());
            }

        }

        /// <summary>
        /// The format check runs first, then uniqueness. An address held by any other user is
        /// rejected, while the admin's own current address passes, so re-saving the same email
        /// succeeds. These exceptions carry a null stack trace.
        /// </summary>
        private async Task _doValidateAdminEmailBeforeSaveAction(string _email)
        {
            if (!_doCheckIsValidEmail(_email))
                throw new CustomInternalException(-1, "L'adresse email n'est pas valide.", null);

            Model_User user = await mUnitOfWork.UserDao.FindByEmailAsync(_email, CancellationToken.None);
            if (user != null && user.UserName != "norsatecAdmin")
                throw new CustomInternalException(-1, "L'adresse email est déjà utilisée.", null);
        }

        private bool _doCheckIsValidEmail(string _email)
        {
            var trimmedEmail = _email.Trim();

            if (trimmedEmail.EndsWith("."))
            {
                return false;
            }
            try
            {
                var addr = new MailAddress(_email);
                return addr.Address == trimmedEmail;
            }
            catch
            {
                return false;
            }
        }

        public void doSaveCompanyNameAction_Params(string _companyName)
        {
            //Check that no active app exists
            bool AtLeastOneLicenceInstalled = mUnitOfWork.AppDao.runQuery_doGetAppsAction(new QueryParams_App() { APPS_INSTALLED = true }).Count() > 0;
            if (AtLeastOneLicenceInstalled)
                throw new CustomInternalException(-1,
                    "Impossible de modifier le nom de la société. Une ou plusieurs licences sont actives.", new StackTrace().ToString());

            Model_Params appParams = _doGetParamsAction_Params();

            if (appParams == null)
                throw new CustomInternalException(CommonErrorCodes.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED,
                    ParamsServiceErrorMessages.ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED_CODE, new StackTrace().ToString());

            appParams.NOM_SOCIETE = _companyName;
            appParams.DATE_MODIFICATION = DateTime.Now;
            // A dedicated query writes the new name, unlike the other saves, which write the whole
            // row; nothing is returned to the caller.
            mUnitOfWork.ParamsDao.runQuery_doUpdateNomSocieteParams(appParams);
        }
    }

    /// <summary>
    /// Holds the French, user-facing texts that ParamsService passes as the message argument of
    /// CustomInternalException next to a numeric error code.
    /// </summary>
    public class ParamsServiceErrorMessages
    {
        public const string ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED_CODE = "La mise à jour des paramètres société n'est pas autorisée. Veuillez configurer l'application.";
        public const string ERR_PARAMS_UPLOAD_LOGO_NOT_PERMITTED_CODE = "La mise à jour du logo de la société n'est pas autorisée. Veuillez configurer l'application.";
        public const string ERR_PARAMS_UPLOAD_LOGO_FORMAT_INVALID_CODE = "La mise à jour du logo de la société n'est pas autorisée. Le fichier uploadé n'est pas valide.";
        public const string ERR_PARAMS_NO_ADMIN_USER_FOUND_CODE = "La mise à jour des paramètres de sécurité n'est pas autorisée. Veuillez configurer l'application.";
        public const string ERR_PARAMS_OLD_PASSWORD_NOT_CORRECT = "Le mot de passe actuel est incorrect.";
    }

}
