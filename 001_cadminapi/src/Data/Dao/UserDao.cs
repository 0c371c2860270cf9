/*
 * Maps Model_User to and from ABS_USERS rows with Dapper, so that ASP.NET Core Identity's
 * UserManager can create, find, update and delete users. Every read goes through _QueryUsers,
 * which appends a WHERE or ORDER BY clause to the one shared SELECT and decrypts the permissions
 * column of each row. The INSERT and UPDATE take their parameters from _Params, which encrypts the
 * permissions and turns an unset refresh expiry into NULL. The Get and Set members of the store
 * interfaces only read or change the in-memory user; such changes reach the table only when
 * CreateAsync or UpdateAsync is later called with that user. The single cipher instance serves
 * both directions.
 */
using melvatra.Common.Models;
using melvatra.Common.Utils.string_cipher;

using Dapper;
using Microsoft.AspNetCore.Identity;
using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Data.SqlClient;

namespace cadmin_api.Data.Dao
{
    /// <summary>
    /// ASP.NET Core Identity user store over ABS_USERS, in RoleDao's manner: each operation opens
    /// and disposes its own connection, and write operations report success without checking
    /// affected rows. CODES_PERMISSIONS is stored as encrypted JSON, as melvatra's UsersDao reads
    /// it by id.
    /// </summary>
    public class UserDao :
        IUserStore<Model_User>,
        IUserPasswordStore<Model_User>,
        IUserEmailStore<Model_User>
    {
        /// <summary>
        /// Each method opens a new SqlConnection with this string. Nothing checks it here, so a
        /// wrong string only fails at the first OpenAsync.
        /// </summary>
        private readonly string mConnectionString;
        /// <summary>
        /// Encrypts CODES_PERMISSIONS in _Params and decrypts it in _QueryUsers.
        /// </summary>
        private readonly IcclStringCipherUtils mStringCipherUtils;

        // CODES_PERMISSIONS comes last so that Dapper hands it over on its own (splitOn).
        private const string SELECT_USERS = @"SELECT [Id], [FirstName], [LastName], [UserName], [NormalizedUserName], [Email], [NormalizedEmail],
                [EmailConfirmed], [PasswordHash], [SecurityStamp], [ConcurrencyStamp], [PhoneNumber], [PhoneNumberConfirmed],
                [TwoFactorEnabled], [RefreshToken], [RefreshTokenExpiryTime], [IsPasswordExpired], [Role], [DATE_CREATION],
                [AccountEnabled], [CODES_PERMISSIONS]
            FROM [ABS_USERS]";




        /// <summary>
        /// Nothing is opened or read at construction; the first database access happens in
        /// whichever method runs first.
        /// </summary>
        public UserDao(string _connectionString)
        {
            mConnectionString = _connectionString;
            mStringCipherUtils = new cclStringCipherUtils();
        }




        private async Task<List<Model_User>> _QueryUsers(string _where, object _param, CancellationToken cancellationToken)
        {
            // Cancellation is checked only before the connection is opened and during OpenAsync
            // itself.
            cancellationToken.ThrowIfCancellationRequested();

            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                await connection.OpenAsync(cancellationToken);

                // Multi-mapping: Dapper cuts each row at the CODES_PERMISSIONS column. The columns
                // before it fill Model_User, and that column alone reaches the lambda as a string.
                IEnumerable<Model_User> users = await connection.QueryAsync<Model_User, string, Model_User>(
                    SELECT_USERS + " " + _where,
                    (user, codesPermissions) =>
                    {
                        // Unreadable or missing codes give an empty list, as in melvatra's UsersDao.
                        try
                        {
                            // The value is decrypted first and then parsed as a JSON string list.
                            // A stored JSON null parses to null, so the ?? still leaves an empty
                            // list.
                            user.CODES_PERMISSIONS = JsonConvert.DeserializeObject<List<string>>(mStringCipherUtils.Decrypt(codesPermissions)) ?? new List<string>();
                        }
                        catch (Exception)
                        {
                            user.CODES_PERMISSIONS = new List<string>();
                        }
                        return user;
                    },
                    _param,
                    splitOn: "CODES_PERMISSIONS"
                );
                // The result is handed back as a list; Dapper's AsList does not copy it when the
                // buffered query already produced one.
                return users.AsList();
            }
        }

        private object _Params(Model_User user)
        {
            // Role is sent as its integer value. A null permissions list is stored as an encrypted
            // empty JSON array, so reading it back gives an empty list without reaching the
            // fallback.
            return new
            {
                user.Id,
                user.FirstName,
                user.LastName,
                user.UserName,
                user.NormalizedUserName,
                user.Email,
                user.NormalizedEmail,
                user.EmailConfirmed,
                user.PasswordHash,
                user.SecurityStamp,
                user.ConcurrencyStamp,
                user.PhoneNumber,
                user.PhoneNumberConfirmed,
                user.TwoFactorEnabled,
                user.RefreshToken,
                // A user who never signed in has no expiry time; datetime cannot hold DateTime.MinValue.
                RefreshTokenExpiryTime = user.RefreshTokenExpiryTime == DateTime.MinValue ? (DateTime?)null : user.RefreshTokenExpiryTime,
                user.IsPasswordExpired,
                Role = (int?)user.Role,
                CODES_PERMISSIONS = mStringCipherUtils.Encrypt(JsonConvert.SerializeObject(user.CODES_PERMISSIONS ?? new List<string>())),
                user.DATE_CREATION,
                user.AccountEnabled
            };
        }




        // =======================================================
        // Reads used by the services
        // =======================================================
        public Task<List<Model_User>> GetAllUsers()
        {
            // Returns every user with no filter, sorted by last name and then by first name.
            return _QueryUsers("ORDER BY [LastName], [FirstName]", null, CancellationToken.None);
        }

        /// <summary>
        /// Writes only the hash column. The caller must first put the new hash on the user object,
        /// for example through SetPasswordHashAsync.
        /// </summary>
        public async Task<IdentityResult> UpdatePasswordAsync(Model_User user, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                await connection.OpenAsync(cancellationToken);

                // Matched on Id alone; an unknown Id changes no row.
                await connection.ExecuteAsync("UPDATE [ABS_USERS] SET [PasswordHash] = @PasswordHash WHERE [Id] = @Id", new { user.PasswordHash, user.Id });
            }

            return IdentityResult.Success;
        }




        // =======================================================
        // IUserStore implementation
        // =======================================================
        public async Task<IdentityResult> CreateAsync(Model_User user, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                await connection.OpenAsync(cancellationToken);

                // As for roles, the id is a lower-case GUID string made by the database.
                user.Id = await connection.QuerySingleAsync<string>(
                    @"INSERT INTO [ABS_USERS] ([Id], [FirstName], [LastName], [UserName], [NormalizedUserName], [Email], [NormalizedEmail],
                        [EmailConfirmed], [PasswordHash], [SecurityStamp], [ConcurrencyStamp], [PhoneNumber], [PhoneNumberConfirmed],
                        [TwoFactorEnabled], [RefreshToken], [RefreshTokenExpiryTime], [IsPasswordExpired], [Role], [CODES_PERMISSIONS],
                        [DATE_CREATION], [AccountEnabled])
                    OUTPUT INSERTED.[Id]
                    VALUES (LOWER(NEWID()), @FirstName, @LastName, @UserName, @NormalizedUserName, @Email, @NormalizedEmail,
                        @EmailConfirmed, @PasswordHash, @SecurityStamp, @ConcurrencyStamp, @PhoneNumber, @PhoneNumberConfirmed,
                        @TwoFactorEnabled, @RefreshToken, @RefreshTokenExpiryTime, @IsPasswordExpired, @Role, @CODES_PERMISSIONS,
                        @DATE_CREATION, @AccountEnabled)",
                    _Params(user)
                );
            }

            // By now user.Id holds the id the database generated. Any Id the caller had set was
            // never sent and is overwritten.
            return IdentityResult.Success;
        }

        public async Task<IdentityResult> UpdateAsync(Model_User user, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                await connection.OpenAsync(cancellationToken);

                // Every column except Id and DATE_CREATION is overwritten from the in-memory user,
                // so fields left empty on that object are cleared in the row. The row is matched
                // on Id alone, so of two updates to the same user the last one wins.
                await connection.ExecuteAsync(
                    @"UPDATE [ABS_USERS] SET [FirstName] = @FirstName, [LastName] = @LastName, [UserName] = @UserName,
                        [NormalizedUserName] = @NormalizedUserName, [Email] = @Email, [NormalizedEmail] = @NormalizedEmail,
                        [EmailConfirmed] = @EmailConfirmed, [PasswordHash] = @PasswordHash, [SecurityStamp] = @SecurityStamp,
                        [ConcurrencyStamp] = @ConcurrencyStamp, [PhoneNumber] = @PhoneNumber, [PhoneNumberConfirmed] = @PhoneNumberConfirmed,
                        [TwoFactorEnabled] = @TwoFactorEnabled, [RefreshToken] = @RefreshToken, [RefreshTokenExpiryTime] = @RefreshTokenExpiryTime,
                        [IsPasswordExpired] = @IsPasswordExpired, [Role] = @Role, [CODES_PERMISSIONS] = @CODES_PERMISSIONS,
                        [AccountEnabled] = @AccountEnabled
                    WHERE [Id] = @Id",
                    _Params(user)
                );
            }

            return IdentityResult.Success;
        }

        public async Task<IdentityResult> DeleteAsync(Model_User user, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                await connection.OpenAsync(cancellationToken);

                // Removes at most the one row with this Id; an unknown Id deletes nothing.
                await connection.ExecuteAsync("DELETE FROM [ABS_USERS] WHERE [Id] = @Id", new { user.Id });
            }

            return IdentityResult.Success;
        }

        public async Task<Model_User> FindByIdAsync(string userId, CancellationToken cancellationToken)
        {
            // FirstOrDefault gives null when no row matches, which Identity reads as "not found".
            return (await _QueryUsers("WHERE [Id] = @userId", new { userId }, cancellationToken)).FirstOrDefault();
        }

        /// <summary>
        /// Identity passes the normalized (upper-case) name; ParamsService passes the plain one, so
        /// the value is upper-cased here too.
        /// </summary>
        public async Task<Model_User> FindByNameAsync(string normalizedUserName, CancellationToken cancellationToken)
        {
            // UPPER runs on the server. An already upper-cased name from Identity is unchanged,
            // and a plain one from ParamsService is raised to match the stored NormalizedUserName.
            // There is no ORDER BY, so if several rows matched, which one comes first is not
            // defined.
            return (await _QueryUsers("WHERE [NormalizedUserName] = UPPER(@normalizedUserName)", new { normalizedUserName }, cancellationToken)).FirstOrDefault();
        }

        public Task<string> GetUserIdAsync(Model_User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.Id);
        }

        public Task<string> GetUserNameAsync(Model_User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.UserName);
        }

        /// <summary>
        /// This setter, like the other Set members, changes only the object. It returns an already
        /// completed task and touches no connection.
        /// </summary>
        public Task SetUserNameAsync(Model_User user, string userName, CancellationToken cancellationToken)
        {
            user.UserName = userName;
            return Task.FromResult(0);
        }

        public Task<string> GetNormalizedUserNameAsync(Model_User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.NormalizedUserName);
        }

        public Task SetNormalizedUserNameAsync(Model_User user, string normalizedName, CancellationToken cancellationToken)
        {
            user.NormalizedUserName = normalizedName;
            return Task.FromResult(0);
        }




        // =======================================================
        // IUserPasswordStore implementation
        // =======================================================
        public Task SetPasswordHashAsync(Model_User user, string passwordHash, CancellationToken cancellationToken)
        {
            user.PasswordHash = passwordHash;
            return Task.FromResult(0);
        }

        public Task<string> GetPasswordHashAsync(Model_User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.PasswordHash);
        }

        public Task<bool> HasPasswordAsync(Model_User user, CancellationToken cancellationToken)
        {
            // Only a null hash counts as no password; an empty string counts as having one.
            return Task.FromResult(user.PasswordHash != null);
        }




        // =======================================================
        // IUserEmailStore implementation
        // =======================================================
        public Task SetEmailAsync(Model_User user, string email, CancellationToken cancellationToken)
        {
            user.Email = email;
            return Task.FromResult(0);
        }

        public Task<string> GetEmailAsync(Model_User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.Email);
        }

        public Task<bool> GetEmailConfirmedAsync(Model_User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.EmailConfirmed);
        }

        public Task SetEmailConfirmedAsync(Model_User user, bool confirmed, CancellationToken cancellationToken)
        {
            user.EmailConfirmed = confirmed;
            return Task.FromResult(0);
        }

        /// <summary>
        /// Same upper-casing as FindByNameAsync, since ParamsService passes the plain address.
        /// </summary>
        public async Task<Model_User> FindByEmailAsync(string normalizedEmail, CancellationToken cancellationToken)
        {
            // The address is upper-cased on the server, so it matches only stored NormalizedEmail
            // values that were upper-cased the same way.
            return (await _QueryUsers("WHERE [NormalizedEmail] = UPPER(@normalizedEmail)", new { normalizedEmail }, cancellationToken)).FirstOrDefault();
        }

        public Task<string> GetNormalizedEmailAsync(Model_User user, CancellationToken cancellationToken)
        {
            return Task.FromResult(user.NormalizedEmail);
        }

        public Task SetNormalizedEmailAsync(Model_User user, string normalizedEmail, CancellationToken cancellationToken)
        {
            user.NormalizedEmail = normalizedEmail;
            return Task.FromResult(0);
        }




        /// <summary>
        /// Nothing to release: connections are created and disposed inside each method.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
