/*
 * Stores and reads app tokens in ABS_APPS_TOKENS; each token has an APP_ID, a TARGET_APP_ID, an
 * expiry date, an optional tenant and a parameter object. The parameter object is serialised to
 * JSON and encrypted before insert, then decrypted and deserialised on read, so rows written here
 * hold only ciphertext in that column. Each method opens and disposes its own connection. The two
 * readers map columns by hand with a data reader, casting the integer app ids to the enum and
 * decrypting the parameters while they map.
 */
using melvatra.Common.Models;
using melvatra.Common.Utils.string_cipher;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;

namespace cadmin_api.Data.Dao {

    public class AppTokenDao {
        private readonly string mConnectionString;
        private readonly IcclStringCipherUtils mStringCipherUtils;

        public AppTokenDao(String _connectionString) {
            this.mConnectionString = _connectionString;
            mStringCipherUtils = new cclStringCipherUtils();
        }

        /// <summary>
        /// Returns a Model_AppToken
        /// </summary>
        /// <param name="_appTokenId"></param>
        /// <returns>A Model_AppToken if exists&nbsp;<c>null</c> otherwise.</returns>
        public Model_AppToken runQuery_doGetAppToken(String _appTokenId) {
            Model_AppToken appToken = null;

            using(SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                // Matches on the token string, not on the row ID; if several rows share that
                // string, only the first row read is mapped, since the query has no ORDER BY.
                using (var reader = mCurrentConnection.ExecuteReader(@"
                    SELECT [ID]
						  ,[APP_TOKEN]
						  ,[DATE_CREATION]
						  ,[DATE_EXPIRATION]
						  ,[APP_ID]
						  ,[TARGET_APP_ID]
						  ,[TENANT_ID]
						  ,[APP_TOKEN_PARAMS]
                    FROM [ABS_APPS_TOKENS]
                    WHERE [APP_TOKEN] = @APP_TOKEN_ID", new {
                    APP_TOKEN_ID = _appTokenId
                }))
                {
                    if (reader.Read())
                    {
                        appToken = new Model_AppToken();
                        // ID, APP_TOKEN and the two dates are read without a DBNull check, so a
                        // NULL in any of them throws here. TENANT_ID and APP_TOKEN_PARAMS are
                        // checked and stay null when the column is NULL.
                        appToken.ID = reader.GetString(reader.GetOrdinal("ID"));
                        appToken.APP_TOKEN = reader.GetString(reader.GetOrdinal("APP_TOKEN"));
                        appToken.DATE_CREATION = reader.GetDateTime(reader.GetOrdinal("DATE_CREATION"));
                        appToken.DATE_EXPIRATION = reader.GetDateTime(reader.GetOrdinal("DATE_EXPIRATION"));
                        // The int columns are cast straight to the enum; a stored value outside
                        // the defined members still casts without error.
                        appToken.APP_ID = (NORSATEC_APPLICATION_ID)reader.GetInt32(reader.GetOrdinal("APP_ID"));
                        appToken.TARGET_APP_ID = (NORSATEC_APPLICATION_ID)reader.GetInt32(reader.GetOrdinal("TARGET_APP_ID"));

                        if (!reader.IsDBNull(reader.GetOrdinal("TENANT_ID")))
                            appToken.TENANT_ID = reader.GetString(reader.GetOrdinal("TENANT_ID"));

                        if (!reader.IsDBNull(reader.GetOrdinal("APP_TOKEN_PARAMS"))) {
                            string appTokenParams = reader.GetString(reader.GetOrdinal("APP_TOKEN_PARAMS"));
                            // The value is decrypted first and then deserialised; a row created
                            // from a null parameter object holds the encrypted text "null", which
                            // deserialises back to null.
                            appToken.APP_TOKEN_PARAMS = JsonConvert.DeserializeObject<Model_AppTokenParams>(mStringCipherUtils.Decrypt(appTokenParams));
                        }
                    }
                }
            }

            return appToken;
        }

        /// <summary>
        /// Uses the same column mapping as runQuery_doGetAppToken but filters on APP_ID. When the
        /// app has several tokens, only the first row returned is used, and which one that is is
        /// not fixed because there is no ORDER BY.
        /// </summary>
        public Model_AppToken runQuery_doGetAppTokenOfApp(NORSATEC_APPLICATION_ID _appId) {
            Model_AppToken appToken = null;

            using (SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                using (var reader = mCurrentConnection.ExecuteReader(@"
                    SELECT [ID]
						  ,[APP_TOKEN]
						  ,[DATE_CREATION]
						  ,[DATE_EXPIRATION]
						  ,[APP_ID]
						  ,[TARGET_APP_ID]
						  ,[TENANT_ID]
						  ,[APP_TOKEN_PARAMS]
                    FROM [ABS_APPS_TOKENS]
                    WHERE [APP_ID] = @APP_ID", new {
                        APP_ID = _appId
                    }))
                {
                    if (reader.Read())
                    {
                        appToken = new Model_AppToken();
                        appToken.ID = reader.GetString(reader.GetOrdinal("ID"));
                        appToken.APP_TOKEN = reader.GetString(reader.GetOrdinal("APP_TOKEN"));
                        appToken.DATE_CREATION = reader.GetDateTime(reader.GetOrdinal("DATE_CREATION"));
                        appToken.DATE_EXPIRATION = reader.GetDateTime(reader.GetOrdinal("DATE_EXPIRATION"));
                        appToken.APP_ID = (NORSATEC_APPLICATION_ID)reader.GetInt32(reader.GetOrdinal("APP_ID"));
                        appToken.TARGET_APP_ID = (NORSATEC_APPLICATION_ID)reader.GetInt32(reader.GetOrdinal("TARGET_APP_ID"));

                        if (!reader.IsDBNull(reader.GetOrdinal("TENANT_ID")))
                            appToken.TENANT_ID = reader.GetString(reader.GetOrdinal("TENANT_ID"));

                        if (!reader.IsDBNull(reader.GetOrdinal("APP_TOKEN_PARAMS"))) {
                            string appTokenParams = reader.GetString(reader.GetOrdinal("APP_TOKEN_PARAMS"));
                            appToken.APP_TOKEN_PARAMS = JsonConvert.DeserializeObject<Model_AppTokenParams>(mStringCipherUtils.Decrypt(appTokenParams));
                        }
                    }
                }
            }

            return appToken;
        }

        public Model_AppToken runQuery_doCreateAppToken(Model_AppToken _appToken) {
            using (SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                // The ID is generated here with Guid.NewGuid rather than by the database, so the
                // method can return it without reading it back.
                _appToken.ID = Guid.NewGuid().ToString();

                using (var command = mCurrentConnection.CreateCommand()) {
                    // DATE_CREATION comes from GETDATE() on the database server, so the returned
                    // _appToken keeps whatever DATE_CREATION the caller set.
                    command.CommandText = @"INSERT INTO [ABS_APPS_TOKENS] (
                                                [ID],
                                                [APP_TOKEN],
                                                [DATE_CREATION],
                                                [DATE_EXPIRATION],
                                                [APP_ID],
                                                [TARGET_APP_ID],
                                                [APP_TOKEN_PARAMS],
                                                [TENANT_ID]
                                            ) VALUES (
                                                @ID,
                                                @APP_TOKEN,
                                                GETDATE(),
                                                @DATE_EXPIRATION,
                                                @APP_ID,
                                                @TARGET_APP_ID,
                                                @APP_TOKEN_PARAMS,
                                                @TENANT_ID
                                            );";

                    command.Parameters.Add(new SqlParameter("ID", _appToken.ID));
                    command.Parameters.Add(new SqlParameter("APP_TOKEN", _appToken.APP_TOKEN));
                    command.Parameters.Add(new SqlParameter("DATE_EXPIRATION", _appToken.DATE_EXPIRATION));
                    command.Parameters.Add(new SqlParameter("APP_ID", _appToken.APP_ID));
                    command.Parameters.Add(new SqlParameter("TARGET_APP_ID", _appToken.TARGET_APP_ID));
                    // JsonConvert.SerializeObject(null) yields the text "null", so a null
                    // APP_TOKEN_PARAMS is still encrypted and stored, and the column never
                    // receives SQL NULL from this method.
                    command.Parameters.Add(new SqlParameter("APP_TOKEN_PARAMS", mStringCipherUtils.Encrypt(JsonConvert.SerializeObject(_appToken.APP_TOKEN_PARAMS))));
                    // A SqlParameter whose Value is null is not sent at all, so a null tenant has
                    // to be passed as DBNull.Value for the column to receive SQL NULL.
                    command.Parameters.Add(new SqlParameter("TENANT_ID", (object)_appToken.TENANT_ID ?? DBNull.Value));

                    command.ExecuteNonQuery();
                }
            }

            // Returns the same instance, now holding the new ID.
            return _appToken;
        }

        /// <summary>
        /// Removes every token whose APP_ID matches, whatever its TARGET_APP_ID; tokens that only
        /// target this app through TARGET_APP_ID are kept.
        /// </summary>
        public void runQuery_doDeleteAppTokensOfApp(NORSATEC_APPLICATION_ID _appId) {
            using (SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                mCurrentConnection.Execute(@"DELETE FROM [ABS_APPS_TOKENS] WHERE [APP_ID] = @APP_ID", new {
                    APP_ID = _appId
                });
            }
        }
    }
}
