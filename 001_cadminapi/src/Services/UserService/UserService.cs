/*
 * Manages the users of ABS_USERS: lists them through UserDao, finds them by id or user name,
 * creates, updates and deletes them, changes or regenerates passwords and sets the expiry flag.
 * Creation, update and deletion go through UserManager, so Identity's user and password validators
 * run. Password changes, the expiry flag, the refresh-token save and regeneration write through
 * UserDao's own methods. When that happens, the password rules are run by hand first. Every
 * failure surfaces as a CustomInternalException with code -1. For Identity failures, the message
 * is the joined error descriptions.
 */
using cadmin_api.Data.UnitOfWork;
using cadmin_api.ReqParams;
using cadmin_api.StartupInfos;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using melvatra.Common.Utils.EmailUtils;
using Microsoft.AspNetCore.Identity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace cadmin_api.Services.UserService
{
    /// <summary>
    /// Users of ABS_USERS through Identity's UserManager (password hashing and validators) and the
    /// unit of work's UserDao.
    /// </summary>
    public class UserService : IUserService
    {
        private readonly IUnitOfWork mUnitOfWork;
        private readonly UserManager<Model_User> mUserManager;

        public UserService(IUnitOfWork _unitOfWork, UserManager<Model_User> _userManager)
        {
            mUnitOfWork = _unitOfWork;
            mUserManager = _userManager;
        }

        /// <summary>
        /// The permissions are added by the caller.
        /// </summary>
        public async Task<StartupInfos_User> doGetStartupInfosAction()
        {
            StartupInfos_User startupInfos = new StartupInfos_User();
            startupInfos.mUsers = await doGetUsersAction();
            return startupInfos;
        }

        public Task<List<Model_User>> doGetUsersAction()
        {
            // The list comes from UserDao, not from UserManager.
            return mUnitOfWork.UserDao.GetAllUsers();
        }

        public Task<Model_User> doGetUserAction(string ID)
        {
            // UserManager returns null for an unknown id; the methods below check for this
            // themselves.
            return mUserManager.FindByIdAsync(ID);
        }

        public Task<Model_User> doGetUserByUsernameAction(string _userName)
        {
            return mUserManager.FindByNameAsync(_userName);
        }

        /// <summary>
        /// An empty Id creates the user (a password is then required), any other Id updates that
        /// user; an empty password on update keeps the current one.
        /// </summary>
        public async Task<Model_User> doSaveUserAction(ReqParams_AuthRegister _registration)
        {
            Model_User user;
            IdentityResult result;

            if (string.IsNullOrEmpty(_registration.Id))
            {
                user = new Model_User() { DATE_CREATION = DateTime.Now };
                _FillUser(user, _registration);
                // A null password is sent as an empty string, so the configured password
                // validators report it as an IdentityResult error instead of UserManager throwing
                // on null.
                result = await mUserManager.CreateAsync(user, _registration.Password ?? "");
            }
            else
            {
                user = await mUserManager.FindByIdAsync(_registration.Id);
                if (user == null)
                    throw new CustomInternalException(-1, "L'utilisateur est introuvable.", new StackTrace().ToString());

                _FillUser(user, _registration);
                if (!string.IsNullOrEmpty(_registration.Password))
                {
                    // Setting PasswordHash directly skips UserManager's password checks, so they
                    // run here first. An invalid password throws before UpdateAsync, and nothing
                    // is saved.
                    await _ValidatePasswordUser(user, _registration.Password);
                    user.PasswordHash = mUserManager.PasswordHasher.HashPassword(user, _registration.Password);
                }
                // UpdateAsync still runs Identity's user validators on the filled fields.
                result = await mUserManager.UpdateAsync(user);
            }

            // One check covers the results of both branches.
            _ThrowIfFailed(result);
            return user;
        }

        public async Task doUpdateRefreshTokenUserAction(Model_User _user)
        {
            // Saves whatever the caller has already changed on _user.
            await mUnitOfWork.UserDao.UpdateAsync(_user, CancellationToken.None);
        }

        /// <summary>
        /// Same order of checks as the admin's password change in ParamsService: confirmation,
        /// current password, then Identity's validators. The new hash is set on _user too.
        /// </summary>
        public async Task doChangePasswordUserAction(Model_User _user, string _oldPassword, string _newPassword, string _confirmPassword)
        {
            // Plain string equality, case sensitive; two nulls count as matching.
            if (_newPassword != _confirmPassword)
                throw new CustomInternalException(-1, "Les mots de passe ne correspondent pas.", new StackTrace().ToString());

            if (!await mUserManager.CheckPasswordAsync(_user, _oldPassword))
                throw new CustomInternalException(-1, "L'ancien mot de passe saisie ne correspond pas.", new StackTrace().ToString());

            await _ValidatePasswordUser(_user, _newPassword);

            // The hash is set on the caller's object before UpdatePasswordAsync stores it.
            _user.PasswordHash = mUserManager.PasswordHasher.HashPassword(_user, _newPassword);
            await mUnitOfWork.UserDao.UpdatePasswordAsync(_user, CancellationToken.None);
        }

        public async Task doUpdatePasswordExpirationAction(Model_User _user, bool _isPasswordExpired)
        {
            // The flag is stored as 1 or 0.
            _user.IsPasswordExpired = _isPasswordExpired ? 1 : 0;
            await mUnitOfWork.UserDao.UpdateAsync(_user, CancellationToken.None);
        }

        public async Task doDeleteUserAction(string ID)
        {
            Model_User user = await mUserManager.FindByIdAsync(ID);
            if (user == null)
                throw new CustomInternalException(-1, "L'utilisateur est introuvable.", new StackTrace().ToString());

            // Identity's delete errors are turned into the same exception type.
            _ThrowIfFailed(await mUserManager.DeleteAsync(user));
        }

        /// <summary>
        /// Gives the user a new random password, marked as expired so that it is changed at the next
        /// sign-in, and e-mails it to the user through the SMTP settings.
        /// </summary>
        public async Task doRegenerateUserPasswordAction(string ID)
        {
            Model_User user = await mUserManager.FindByIdAsync(ID);
            if (user == null)
                throw new CustomInternalException(-1, "L'utilisateur est introuvable.", new StackTrace().ToString());
            // The e-mail check comes before any change, so a user without an address keeps the old
            // password.
            if (string.IsNullOrEmpty(user.Email))
                throw new CustomInternalException(-1, "L'utilisateur n'a pas d'adresse email.", new StackTrace().ToString());

            string password = _GeneratePassword();
            user.PasswordHash = mUserManager.PasswordHasher.HashPassword(user, password);
            user.IsPasswordExpired = 1;
            // The new password is stored before the e-mail is sent. If sending fails, the account
            // keeps the new, expired password.
            await mUnitOfWork.UserDao.UpdateAsync(user, CancellationToken.None);

            Model_Params appParams = mUnitOfWork.ParamsDao.runQuery_doGetParams();
            cclEmailConfig emailConfig = new cclEmailConfig();
            emailConfig.SMTP_HOST = appParams.SMTP_HOST;
            emailConfig.SMTP_PORT = appParams.SMTP_PORT;
            emailConfig.SMTP_USERNAME = appParams.SMTP_USERNAME;
            // The SMTP password is read by its own query. EMAIL_NOTIFICATION is left unset, so the
            // sender falls back to the SMTP user name or the recipient.
            emailConfig.SMTP_PASSWORD = mUnitOfWork.ParamsDao.runQuery_doGetSMTPPassword();

            // Templates are looked up in this service's assembly, so regenerate-password.cshtml
            // must be embedded there.
            IcclEmailUtils emailUtils = new cclEmailUtils(GetType().Assembly, emailConfig);
            // The keys match @Model.USERNAME and @Model.PASSWORD in the template; the values are
            // HTML-encoded when inserted.
            await emailUtils.doSendEmailAction_cclEmailUtils(user.Email, "Nouveau mot de passe", "regenerate-password.cshtml",
                new Dictionary<string, object>() { { "USERNAME", user.UserName }, { "PASSWORD", password } });
        }

        private void _FillUser(Model_User _user, ReqParams_AuthRegister _registration)
        {
            _user.FirstName = _registration.FirstName;
            _user.LastName = _registration.LastName;
            _user.UserName = _registration.UserName;
            _user.Email = _registration.Email;
            _user.PhoneNumber = _registration.PhoneNumber;
            // Every field is overwritten, including with nulls; missing permissions become an
            // empty list.
            _user.CODES_PERMISSIONS = _registration.CODES_PERMISSIONS ?? new List<string>();
            _user.AccountEnabled = _registration.AccountEnabled;
        }

        private async Task _ValidatePasswordUser(Model_User _user, string _password)
        {
            // Stops at the first failing validator, so the errors of later validators are not
            // reported.
            foreach (IPasswordValidator<Model_User> validator in mUserManager.PasswordValidators)
                _ThrowIfFailed(await validator.ValidateAsync(mUserManager, _user, _password));
        }

        private void _ThrowIfFailed(IdentityResult _result)
        {
            // Descriptions are joined by single spaces into one message.
            if (!_result.Succeeded)
                throw new CustomInternalException(-1, String.Join(' ', _result.Errors.Select(e => e.Description).ToList()), new StackTrace().ToString());
        }

        /// <summary>
        /// Twelve characters with at least one of each kind Identity's default rules ask for.
        /// </summary>
        private string _GeneratePassword()
        {
            // The sets leave out I, O, l, o, 0 and 1: 24 upper, 24 lower, 8 digits and 8 symbols.
            string[] charSets = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnpqrstuvwxyz", "23456789", "!@#$%&*?" };
            // Takes one character from each set, giving 4 characters.
            List<char> chars = charSets.Select(set => set[RandomNumberGenerator.GetInt32(set.Length)]).ToList();
            string allChars = String.Concat(charSets);
            // Adds 8 more from the 64-character pool to reach 12.
            while (chars.Count < 12)
                chars.Add(allChars[RandomNumberGenerator.GetInt32(allChars.Length)]);
            // Sorting by random keys shuffles the characters, so the four guaranteed kinds are not
            // always at the start.
            return new string(chars.OrderBy(c => RandomNumberGenerator.GetInt32(int.MaxValue)).ToArray());
        }
    }
}
