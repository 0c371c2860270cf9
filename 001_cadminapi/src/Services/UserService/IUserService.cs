/*
 * Contract for user accounts: startup info, listing users, fetching by id or username,
 * registering, and deleting. It also saves refresh tokens, changes a password given old, new and
 * confirmation values, sets password expiry, and regenerates a password. AuthController saves each
 * new refresh token through doUpdateRefreshTokenUserAction.
 */
using cadmin_api.ReqParams;
using cadmin_api.StartupInfos;
using melvatra.Common.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace cadmin_api.Services.UserService
{
    public interface IUserService
    {
        Task<StartupInfos_User> doGetStartupInfosAction();

        Task<List<Model_User>> doGetUsersAction();
        Task<Model_User> doGetUserAction(string ID);
        Task<Model_User> doGetUserByUsernameAction(string _userName);
        Task<Model_User> doSaveUserAction(ReqParams_AuthRegister _registration);

        Task doUpdateRefreshTokenUserAction(Model_User _user);
        Task doChangePasswordUserAction(Model_User _user, string _oldPassword, string _newPassword, string _confirmPassword);
        Task doUpdatePasswordExpirationAction(Model_User _user, bool _isPasswordExpired);
        Task doDeleteUserAction(string ID);
        Task doRegenerateUserPasswordAction(string ID);
    }
}
