/*
 * Reads core records from the database: the company parameters row, an installed application with
 * its licence, an application token by id, and a user token by application and user. Each method
 * opens its own SqlConnection and runs one SELECT, either fixed or parameterized. It maps at most
 * the first returned row into a model and returns null when no row comes back. The cipher and
 * licence helpers built in the constructor are used only on the application path: the stored key
 * is decrypted and the plain text is turned into the licence information attached to the returned
 * app.
 */
using melvatra.Common.Models;
using melvatra.Common.Utils.NorsatecLicenceUtils;
using melvatra.Common.Utils.string_cipher;
using melvatra.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace melvatra.Dao.norsatec_module_dao
{
    class NorsatecModulesDao : INorsatecModulesDao
    {
        /// <summary>
        /// Kept as given; every query method creates a new connection from it, so no connection
        /// outlives a call.
        /// </summary>
        private readonly string mConnectionString;
        /// <summary>
        /// Used only to decrypt APP_LICENCE_KEY before it is passed to the licence utility.
        /// </summary>
        private readonly IcclStringCipherUtils mStringCipher;
        private readonly IcclNorsatecLicenceUtils mNorsatecLicenceUtils;

        public NorsatecModulesDao(string connectionString)
        {
            this.mConnectionString = connectionString;
            this.mStringCipher = new cclStringCipherUtils();
            this.mNorsatecLicenceUtils = new cclNorsatecLicenceUtils();
        }

        Model_Params INorsatecModulesDao.runQuery_doNorsatecAppParams()
        {
            // Stays null when ABS_PARAMS has no row, which is how callers learn that no parameters
            // exist.
            Model_Params _app_params = null;
            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // TOP 1 has no ORDER BY, so if the table ever holds more than one row, the
                    // server decides which one is returned; the mapping below expects a single
                    // settings row.
                    cmd.CommandText = @"SELECT TOP 1 [ID]
                                                ,[NOM_SOCIETE]
                                                ,[ADRESSE]
                                                ,[TELEPHONE]
                                                ,[INSTALLATION_DIR]
                                                ,[LOGO]
                                                ,[SMTP_HOST]
                                                ,[SMTP_PORT]
                                                ,[SMTP_USERNAME]
                                                ,[DATE_CREATION]
                                                ,[DATE_MODIFICATION]
                                                ,[EMAIL_NOTIFICATION]
                                                ,[EMAIL_SOCIETE]
                                                ,[ADRESSE_GEOGRAPHIQUE]
                                                ,[CAURISHUB_VERSION]
                                                ,[FREQUENCE_VERIFICATION_TRIGGERS]
                                                ,[NOTIFICATION_EMAILS]
                                                ,[REACTIVATION_AUTO_TRIGGERS]
						                        FROM [ABS_PARAMS]";

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            _app_params = new Model_Params();
                            _app_params.ID = DaoUtils.getSafeString(reader, "ID");
                            _app_params.NOM_SOCIETE = DaoUtils.getSafeString(reader, "NOM_SOCIETE");
                            _app_params.ADRESSE = DaoUtils.getSafeString(reader, "ADRESSE");
                            _app_params.TELEPHONE = DaoUtils.getSafeString(reader, "TELEPHONE");
                            _app_params.INSTALLATION_DIR = DaoUtils.getSafeString(reader, "INSTALLATION_DIR");
                            _app_params.LOGO = DaoUtils.getSafeString(reader, "LOGO");

                            _app_params.SMTP_HOST = DaoUtils.getSafeString(reader, "SMTP_HOST");
                            _app_params.SMTP_PORT = DaoUtils.getSafeInt(reader, "SMTP_PORT");
                            _app_params.SMTP_USERNAME = DaoUtils.getSafeString(reader, "SMTP_USERNAME");

                            // DATE_CREATION is unwrapped with .Value, so if the helper yields no
                            // value for that column, unwrapping the empty nullable throws.
                            // DATE_MODIFICATION is kept as returned and may be empty.
                            _app_params.DATE_CREATION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION").Value;
                            _app_params.DATE_MODIFICATION = DaoUtils.getSafeDateTime(reader, "DATE_MODIFICATION");

                            _app_params.EMAIL_NOTIFICATION = DaoUtils.getSafeString(reader, "EMAIL_NOTIFICATION");
                            _app_params.EMAIL_SOCIETE = DaoUtils.getSafeString(reader, "EMAIL_SOCIETE");

                            _app_params.ADRESSE_GEOGRAPHIQUE = DaoUtils.getSafeString(reader, "ADRESSE_GEOGRAPHIQUE");

                            _app_params.CAURISHUB_VERSION = DaoUtils.getSafeString(reader, "CAURISHUB_VERSION");
                            _app_params.FREQUENCE_VERIFICATION_TRIGGERS = DaoUtils.getSafeInt(reader, "FREQUENCE_VERIFICATION_TRIGGERS");

                            // The column holds a JSON array of strings, for example
                            // ["first","second"], which parses into a two-item list.
                            String notificationEmailsJson = DaoUtils.getSafeString(reader, "NOTIFICATION_EMAILS");
                            // Preset to an empty list so that a NULL or empty column, or text that
                            // fails to parse (swallowed by the catch below), still leaves a usable
                            // list rather than null.
                            _app_params.NOTIFICATION_EMAILS = new List<string>();
                            if (!String.IsNullOrEmpty(notificationEmailsJson))
                            {
                                try
                                {
                                    _app_params.NOTIFICATION_EMAILS = JsonConvert.DeserializeObject<List<String>>(notificationEmailsJson);
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // Only a stored value of exactly 1 turns the flag on; 0, 2 or -1 all
                            // give false.
                            _app_params.REACTIVATION_AUTO_TRIGGERS = DaoUtils.getSafeInt(reader, "REACTIVATION_AUTO_TRIGGERS") == 1;
                        }
                    }
                }
            }

            return _app_params;
        }

        Model_App INorsatecModulesDao.runQuery_doGetNorsatecModuleInfos(NORSATEC_APPLICATION_ID appId)
        {
            // Stays null when no ABS_APPS row matches the id.
            Model_App _app_module = null;

            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT [APP_ID]
										,[APP_NAME]
										,[APP_LICENCE_KEY]
										,[DATE_INSTALLATION]
										,[DATE_MAJ]
										,[APP_VERSION]
						  FROM [ABS_APPS]
						  WHERE [APP_ID] = @APP_ID";
                    // The enum is bound as its underlying integer value.
                    cmd.Parameters.Add(new SqlParameter("APP_ID", (int)appId));

                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            _app_module = new Model_App();
                            // The cast back to the enum is not checked, so a stored id with no
                            // matching member still becomes an enum value holding that number.
                            _app_module.APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(rd, "APP_ID");
                            _app_module.APP_NAME = DaoUtils.getSafeString(rd, "APP_NAME");

                            _app_module.DATE_INSTALLATION = DaoUtils.getSafeDateTime(rd, "DATE_INSTALLATION");
                            _app_module.DATE_MAJ = DaoUtils.getSafeDateTime(rd, "DATE_MAJ");

                            _app_module.APP_VERSION = DaoUtils.getSafeString(rd, "APP_VERSION");

                            // The stored licence key is decrypted first, and the plain text goes
                            // to the licence utility, whose result becomes LICENCE_INFOS. An
                            // exception from either step is not caught here and leaves this
                            // method.
                            String _decryptedLicence = this.mStringCipher.Decrypt(DaoUtils.getSafeString(rd, "APP_LICENCE_KEY"));
                            _app_module.LICENCE_INFOS = this.mNorsatecLicenceUtils.doGetLicenceAction_cclNorsatecLicenceUtils(_decryptedLicence);

                            // ALIASES starts empty rather than null; this query reads no alias
                            // data.
                            _app_module.ALIASES = new List<Model_Alias>();
                        }
                    }
                }
            }

            return _app_module;
        }

        Model_AppToken INorsatecModulesDao.runQuery_doGetAppToken(string appTokenId)
        {
            Model_AppToken _appToken = null;

            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT [ID]
										  ,[APP_TOKEN]
										  ,[DATE_CREATION]
										  ,[DATE_EXPIRATION]
										  ,[APP_ID]
										  ,[TARGET_APP_ID]
										  ,[TENANT_ID]
										  ,[APP_TOKEN_PARAMS]
						  FROM [ABS_APPS_TOKENS]
						  WHERE [ID] = @ID";
                    cmd.Parameters.Add(new SqlParameter("ID", appTokenId));

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            _appToken = new Model_AppToken();
                            _appToken.ID = DaoUtils.getSafeString(reader, "ID");
                            _appToken.APP_TOKEN = DaoUtils.getSafeString(reader, "APP_TOKEN");
                            // Both dates are unwrapped with .Value, so a matching row needs both.
                            // The expiration is not compared with the current time here, so an
                            // expired token is still returned.
                            _appToken.DATE_CREATION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION").Value;
                            _appToken.DATE_EXPIRATION = DaoUtils.getSafeDateTime(reader, "DATE_EXPIRATION").Value;
                            // Both application ids are cast to the enum without range checks.
                            _appToken.APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(reader, "APP_ID");
                            _appToken.TARGET_APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(reader, "TARGET_APP_ID");
                            _appToken.TENANT_ID = DaoUtils.getSafeString(reader, "TENANT_ID");
                        }
                    }
                }
            }

            return _appToken;
        }

        Model_UserToken INorsatecModulesDao.runQuery_doGetUserToken(NORSATEC_APPLICATION_ID appId, string UserId)
        {
            Model_UserToken _UserToken = null;

            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // Reads the same ABS_APPS_TOKENS table as the app-token lookup but filters by
                    // application and user. If several rows match, only the first one returned is
                    // used, and no ordering decides which.
                    cmd.CommandText = @"SELECT [ID]
										  ,[USER_ID]
										  ,[USER_TOKEN]
										  ,[DATE_CREATION]
										  ,[DATE_EXPIRATION]
										  ,[APP_ID]
						  FROM [ABS_APPS_TOKENS]
						  WHERE [APP_ID] = @APP_ID AND [USER_ID] = @USER_ID";
                    // There is one parameter per condition in the WHERE clause; the names must
                    // match @APP_ID and @USER_ID in the SQL text.
                    cmd.Parameters.Add(new SqlParameter("APP_ID", (int)appId));
                    cmd.Parameters.Add(new SqlParameter("USER_ID", UserId));


                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            _UserToken = new Model_UserToken();
                            _UserToken.ID = DaoUtils.getSafeString(reader, "ID");
                            _UserToken.USER_ID = DaoUtils.getSafeString(reader, "USER_ID");
                            _UserToken.USER_TOKEN = DaoUtils.getSafeString(reader, "USER_TOKEN");
                            // As in the app-token lookup, both dates must be present and no expiry
                            // check is made.
                            _UserToken.DATE_CREATION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION").Value;
                            _UserToken.DATE_EXPIRATION = DaoUtils.getSafeDateTime(reader, "DATE_EXPIRATION").Value;
                            _UserToken.APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(reader, "APP_ID");
                        }
                    }
                }
            }

            return _UserToken;
        }
    }
}
