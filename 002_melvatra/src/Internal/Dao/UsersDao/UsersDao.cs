/*
 * Fetches one user from ABS_USERS, either by id or by a login value that may be a user name or an
 * e-mail address. Both lookups select the same columns, map them the same way and open a fresh
 * connection each. They take only the first row and return null when nothing matches. Permission
 * codes are stored encrypted as a JSON string array: they are decrypted with the cipher built in
 * the constructor, then parsed, and any failure along the way yields an empty list rather than an
 * exception.
 */
using melvatra.Common.Models;
using melvatra.Common.Utils.string_cipher;
using melvatra.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace melvatra.Internal.Dao.UsersDao
{
    class UsersDao : IUsersDao
    {
        private readonly string mConnectionString;
        /// <summary>
        /// Used by both lookups to decrypt CODES_PERMISSIONS before JSON parsing.
        /// </summary>
        private readonly IcclStringCipherUtils mStringCipher;

        public UsersDao(string connectionString)
        {
            this.mConnectionString = connectionString;
            this.mStringCipher = new cclStringCipherUtils();
        }


        Model_User IUsersDao.runQuery_doGetUserById(string userId)
        {
            // Stays null when no user has this id, so callers must check before use.
            Model_User _user = null;
            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT [Id]
                                                ,[FirstName]
                                                ,[LastName]
                                                ,[UserName]
                                                ,[Email]
                                                ,[PhoneNumber]
                                                ,[CODES_PERMISSIONS]
                                                ,[DATE_CREATION]
                                                ,[Role]
						  FROM [dbo].[ABS_USERS]
						  WHERE [Id] = @ID";
                    cmd.Parameters.Add(new SqlParameter("ID", userId));

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            _user = new Model_User();
                            _user.Id = DaoUtils.getSafeString(reader, "Id");
                            _user.FirstName = DaoUtils.getSafeString(reader, "FirstName");
                            _user.LastName = DaoUtils.getSafeString(reader, "LastName");
                            _user.UserName = DaoUtils.getSafeString(reader, "UserName");
                            _user.Email = DaoUtils.getSafeString(reader, "Email");
                            _user.PhoneNumber = DaoUtils.getSafeString(reader, "PhoneNumber");
                            // The try covers decryption as well as parsing. A value that fails to
                            // decrypt, or decrypted text that is not a JSON string array, ends
                            // with no permissions instead of a failed lookup.
                            try
                            {
                                _user.CODES_PERMISSIONS = JsonConvert.DeserializeObject<List<String>>(this.mStringCipher.Decrypt(DaoUtils.getSafeString(reader, "CODES_PERMISSIONS")));
                            }
                            catch (Exception)
                            {
                                _user.CODES_PERMISSIONS = new List<string>();
                            }

                            // The integer is cast to the role enum without validation, so an
                            // unknown number becomes an enum value with no named member.
                            _user.Role = (Enum_UserRole)DaoUtils.getSafeInt(reader, "Role");

                            // Unlike the creation dates in the modules DAO, this one is not
                            // unwrapped with .Value, so a missing creation date does not stop the
                            // user from loading.
                            _user.DATE_CREATION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION");
                        }
                    }
                }
            }

            return _user;
        }

        Model_User IUsersDao.runQuery_doGetUserByUsername(string username)
        {
            Model_User _user = null;
            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // One input is compared against both UserName and Email. If it matches one
                    // user's name and another user's e-mail, the row returned first is used, and
                    // the query does not fix which one that is.
                    cmd.CommandText = @"SELECT [Id]
                                                ,[FirstName]
                                                ,[LastName]
                                                ,[UserName]
                                                ,[Email]
                                                ,[PhoneNumber]
                                                ,[CODES_PERMISSIONS]
                                                ,[DATE_CREATION]
                                                ,[Role]
						  FROM [dbo].[ABS_USERS]
						  WHERE [UserName] = @USERNAME OR [Email] = @EMAIL";
                    // The same value is bound to two separately named parameters, one for each
                    // column in the WHERE clause.
                    cmd.Parameters.Add(new SqlParameter("USERNAME", username));
                    cmd.Parameters.Add(new SqlParameter("EMAIL", username));

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            _user = new Model_User();
                            _user.Id = DaoUtils.getSafeString(reader, "Id");
                            _user.FirstName = DaoUtils.getSafeString(reader, "FirstName");
                            _user.LastName = DaoUtils.getSafeString(reader, "LastName");
                            _user.UserName = DaoUtils.getSafeString(reader, "UserName");
                            _user.Email = DaoUtils.getSafeString(reader, "Email");
                            _user.PhoneNumber = DaoUtils.getSafeString(reader, "PhoneNumber");
                            // As in the id lookup, the stored encrypted JSON is decrypted first.
                            try
                            {
                                _user.CODES_PERMISSIONS = JsonConvert.DeserializeObject<List<String>>(this.mStringCipher.Decrypt(DaoUtils.getSafeString(reader, "CODES_PERMISSIONS")));
                            }
                            catch (Exception)
                            {
                                _user.CODES_PERMISSIONS = new List<string>();
                            }
                            // The role cast is unchecked here too, as in the id lookup.
                            _user.Role = (Enum_UserRole)DaoUtils.getSafeInt(reader, "Role");

                            _user.DATE_CREATION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION");
                        }
                    }
                }
            }

            // Null when neither a user name nor an e-mail matched.
            return _user;
        }
    }
}
