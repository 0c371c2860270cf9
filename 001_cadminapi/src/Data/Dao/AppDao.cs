/*
 * Reads and writes rows of ABS_APPS through Dapper, and installs the core database from SQL
 * scripts embedded in the assembly. Each query method opens its own SqlConnection from the stored
 * connection string and disposes it before returning, so no connection is shared between calls.
 * Licence keys and keygen tokens written here pass through the cipher before they reach the table,
 * and the licence key is decrypted again on its way out. Installation runs three scripts in a
 * fixed order. The database script runs on the caller's connection, then the table and data
 * scripts run on ABS_NORSATEC_COREDB, each chosen by the major and minor parts of the given
 * version.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using cadmin_api.Controllers.ReqParams;
using cadmin_api.QueryParams;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using cadmin_api.Helpers;
using melvatra.Common.Utils.string_cipher;

namespace cadmin_api.Data.Dao {

    public class AppDao {
        private readonly string mConnectionString;
        /// <summary>
        /// One cipher instance per DAO, used for APP_LICENCE_KEY and APP_KEYGEN_TOKEN in both
        /// directions.
        /// </summary>
        private readonly IcclStringCipherUtils mStringCipherUtils;

        public AppDao(String _connectionString) {
            this.mConnectionString = _connectionString;
            mStringCipherUtils = new cclStringCipherUtils();
        }

        /// <summary>
        /// Returns every row of ABS_APPS ordered by APP_ID, or an empty list when the table is
        /// empty. The encrypted licence key column is not selected, and APP_KEYGEN_TOKEN comes back
        /// exactly as stored, that is, still encrypted.
        /// </summary>
        public List<Model_App> runQuery_doGetAppsAction(QueryParams_App _queryParams = null) {
            using(SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                return mCurrentConnection.Query<Model_App>(@"
                    SELECT [ID]
                      ,[APP_ID]
                      ,[APP_NAME]
                      ,[DATE_INSTALLATION]
                      ,[DATE_MAJ]
                      ,[APP_VERSION]
                      ,[APP_KEYGEN_TOKEN]
                      ,[DATE_ACTIVATION]
                    FROM [ABS_APPS]
                    ORDER BY APP_ID").AsList();
            }
        }

        /// <summary>
        /// Looks up one app by APP_ID and returns null when no row matches; Dapper's
        /// QuerySingleOrDefault throws if more than one row matches.
        /// </summary>
        public Model_App runQuery_doGetAppAction(NORSATEC_APPLICATION_ID _appId) {
            using(SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                return mCurrentConnection.QuerySingleOrDefault<Model_App>(@"
                    SELECT [ID]
                      ,[APP_ID]
                      ,[APP_NAME]
                      ,[DATE_INSTALLATION]
                      ,[DATE_MAJ]
                      ,[APP_VERSION]
                      ,[APP_KEYGEN_TOKEN]
                      ,[DATE_ACTIVATION]
                    FROM [ABS_APPS]
                    WHERE [APP_ID] = @APP_ID", new {
                    APP_ID = _appId
                });
            }
        }

        /// <summary>
        /// Only a non-empty stored key is decrypted; a missing row or a NULL or empty column is
        /// returned as null or empty without calling Decrypt.
        /// </summary>
        public String runQuery_doGetAppLicenceKeyAction(NORSATEC_APPLICATION_ID _appId) {
            try {
                String _appLicenceKey = null;
                
                using(SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                    mCurrentConnection.Open();

                    _appLicenceKey = mCurrentConnection.QuerySingleOrDefault<String>(@"SELECT [APP_LICENCE_KEY] FROM [ABS_APPS] WHERE [APP_ID] = @APP_ID", new {
                        APP_ID = _appId
                    });
                }

                return !String.IsNullOrEmpty(_appLicenceKey) ? mStringCipherUtils.Decrypt(_appLicenceKey) : _appLicenceKey;

            } catch (Exception) {
                // Any failure, whether in opening the connection, the query or the decryption, is
                // replaced by a CustomInternalException that carries the app id and the current
                // stack trace; the original exception is not attached.
                throw new CustomInternalException(-1, String.Format("La licence de l'application [{0}] est invalide.", _appId), new StackTrace().ToString());
            }
        }

        /// <summary>
        /// Inserts a new app with its licence key encrypted and returns the same instance with ID
        /// filled in. The returned object still holds the plain licence key, and DATE_INSTALLATION
        /// and DATE_MAJ are taken as the caller set them.
        /// </summary>
        public Model_App runQuery_doCreateAppAction(Model_App _app) {
            using(SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                // The row ID comes from LOWER(NEWID()), not an identity column, so it is read back
                // through OUTPUT INSERTED.
                _app.ID = mCurrentConnection.QuerySingleOrDefault<String>(@"
                    INSERT INTO [ABS_APPS] (
                        [ID], 
                        [APP_ID], 
                        [APP_NAME], 
                        [APP_LICENCE_KEY], 
                        [DATE_INSTALLATION], 
                        [DATE_MAJ], 
                        [APP_VERSION]
                    )
                    OUTPUT INSERTED.[ID]
                    VALUES (
                        LOWER(NEWID()), 
                        @APP_ID, 
                        @APP_NAME, 
                        @APP_LICENCE_KEY, 
                        @DATE_INSTALLATION, 
                        @DATE_MAJ, 
                        @APP_VERSION
                    )", new {
                    APP_ID = _app.APP_ID,
                    APP_NAME = _app.APP_NAME,
                    APP_LICENCE_KEY = mStringCipherUtils.Encrypt(_app.APP_LICENCE_KEY),
                    DATE_INSTALLATION = _app.DATE_INSTALLATION,
                    DATE_MAJ = _app.DATE_MAJ,
                    APP_VERSION = _app.APP_VERSION
                });
            }

            return _app;
        }

        /// <summary>
        /// Replaces the encrypted licence key of every row with the app's APP_ID and stamps
        /// DATE_MAJ with this process's local clock. Only APP_ID and APP_LICENCE_KEY are read from
        /// _app, and an unknown APP_ID updates no row without raising an error.
        /// </summary>
        public void runQuery_doUpdateLicenceKeyAppAction(Model_App _app) {
            using(SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                mCurrentConnection.Execute(@"
                    UPDATE [ABS_APPS] SET 
                        [APP_LICENCE_KEY] = @APP_LICENCE_KEY, 
                        [DATE_MAJ] = @DATE_MAJ
                    WHERE APP_ID = @APP_ID", new {
                        APP_LICENCE_KEY = mStringCipherUtils.Encrypt(_app.APP_LICENCE_KEY),
                        DATE_MAJ = DateTime.Now,
                        APP_ID = _app.APP_ID
                    });
            }
        }

        /// <summary>
        /// Records an online activation by storing the encrypted keygen token and the local time as
        /// DATE_ACTIVATION; an unknown APP_ID updates no row and raises no error.
        /// </summary>
        public void runQuery_doSaveOnlineActivationAppAction(Model_App _app, String _appKeygenToken) {
            using(SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                mCurrentConnection.Execute(@"
                    UPDATE [ABS_APPS] SET 
                        [APP_KEYGEN_TOKEN] = @APP_KEYGEN_TOKEN,
                        [DATE_ACTIVATION] = @DATE_ACTIVATION
                    WHERE APP_ID = @APP_ID", new {
                    APP_ID = _app.APP_ID,
                    APP_KEYGEN_TOKEN = mStringCipherUtils.Encrypt(_appKeygenToken), // Chiffrement du token de toutes façons
                    DATE_ACTIVATION = DateTime.Now
                });
            }
        }

        /// <summary>
        /// Deletes by APP_ID, not by row ID, so every row carrying that application id is removed;
        /// rows in ABS_APPS_TOKENS are not touched here.
        /// </summary>
        public void runQuery_doDeleteAppAction(Model_App _app) {
            using(SqlConnection mCurrentConnection = new SqlConnection(mConnectionString)) {
                mCurrentConnection.Open();

                mCurrentConnection.Execute(@"DELETE FROM [ABS_APPS] WHERE [APP_ID] = @APP_ID", new {
                    APP_ID = _app.APP_ID
                });
            }
        }

        /// <summary>
        /// Installes, execute a sql installation script, compatible with database of this console.
        /// </summary>
        /// <param name="_installationConfiguration"/>
        public void runQuery_doInstallAppDatabase(ReqParams_AppInstallationConfiguration _installationConfiguration, SqlConnectionStringBuilder _connectionStringBuilder, String _appVersion) {
            // The builder is used as passed in for the database-creation script; its
            // InitialCatalog is only switched further down.
            var master_ConnectionString = _connectionStringBuilder.ConnectionString;

            // Install's data directory, used for database's data file and log file paths
            var installation_DataPath = Path.Combine(_installationConfiguration.INSTALLATION_DIR, "Data");
            // Example: _appVersion "3.2.7" gives Version 3.2.0, so every patch release of 3.2 uses
            // the same scripts.
            var consoleVersion = _GetMinorVersion(_appVersion);

            using(SqlConnection master_Connection = new SqlConnection(master_ConnectionString)) {
                master_Connection.Open();

                using(var master_CurrentCommand = master_Connection.CreateCommand()) {
                    master_CurrentCommand.CommandText = _GetCreateDatabaseSql(consoleVersion);
                    // The script is sent as raw text, not as a parameterised command, so the
                    // placeholder is replaced literally. Single quotes in the path are doubled to
                    // keep the T-SQL string literal intact; for example, C:\it's\Data becomes
                    // C:\it''s\Data.
                    master_CurrentCommand.CommandText = master_CurrentCommand.CommandText.Replace("@INSTALLATION_DIR", installation_DataPath.Replace("'", "''"));

                    master_CurrentCommand.ExecuteNonQuery();
                }

                master_Connection.Close();
            }

            // Patiente 3 secondes
            Thread.Sleep(3000);

            // NORSATEC_COREDB access
            _connectionStringBuilder.InitialCatalog = "ABS_NORSATEC_COREDB";
            // The caller's builder is modified here, so it keeps pointing at ABS_NORSATEC_COREDB
            // after this call.
            var database_ConnectionString = _connectionStringBuilder.ConnectionString;

            using(SqlConnection database_Connection = new SqlConnection(database_ConnectionString)) {
                database_Connection.Open();

                using(var database_CurrentCommand = database_Connection.CreateCommand()) {
                    // The whole table script runs as a single batch in its own connection, and
                    // that connection is closed before the data script starts.
                    database_CurrentCommand.CommandText = _GetCreateTablesSql(consoleVersion);

                    database_CurrentCommand.ExecuteNonQuery();
                }

                database_Connection.Close();
            }

            using (SqlConnection database_Connection = new SqlConnection(database_ConnectionString)) {
                database_Connection.Open();

                using (var database_CurrentCommand = database_Connection.CreateCommand()) {
                    database_CurrentCommand.CommandText = _GetInsertDatasSql(consoleVersion);

                    // When the resolved data script text is null or empty, no data is inserted;
                    // the other two scripts are executed without this check.
                    if (!String.IsNullOrEmpty(database_CurrentCommand.CommandText))
                        database_CurrentCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns sql script to create database (master connection)
        /// </summary>
        /// <returns></returns>
        private String _GetCreateDatabaseSql(Version _consoleVersion) {
            // All three scripts are embedded from Data/SqlScripts and found by the end of their
            // resource name; only this path keeps the Data\ prefix.
            var fileName = Path.Combine($@"Data\SqlScripts\{_consoleVersion}", "MIGRATION_CREATE_DATABASE_SCRIPT.sql");
            // Puts an underscore before each run of digits and turns both path separators into
            // dots. For version 3.2.0, Data\SqlScripts\3.2.0\MIGRATION_CREATE_DATABASE_SCRIPT.sql
            // becomes Data.SqlScripts._3._2._0.MIGRATION_CREATE_DATABASE_SCRIPT.sql.
            fileName = Regex.Replace(fileName, @"([\d]+)", @"_$0").Replace("\\", ".").Replace("/", ".");
            return EmbeddedResourceUtils.GetString(this.GetType().Assembly, fileName);
        }

        /// <summary>
        /// Returns sql script to create tables (NORSATEC_COREDB connection)
        /// </summary>
        /// <returns></returns>
        private String _GetCreateTablesSql(Version _consoleVersion) {
            var fileName = Path.Combine($@"SqlScripts\{_consoleVersion}", "MIGRATION_CREATE_TABLES_SCRIPT.sql");
            // Same mapping, so version 3.2.0 gives
            // SqlScripts._3._2._0.MIGRATION_CREATE_TABLES_SCRIPT.sql.
            fileName = Regex.Replace(fileName, @"([\d]+)", @"_$0").Replace("\\", ".").Replace("/", ".");
            return EmbeddedResourceUtils.GetString(this.GetType().Assembly, fileName);
        }

        /// <summary>
        /// Returns sql script to datas insertion (NORSATEC_COREDB connection)
        /// </summary>
        /// <returns></returns>
        private String _GetInsertDatasSql(Version _consoleVersion) {
            var fileName = Path.Combine($@"SqlScripts\{_consoleVersion}", "MIGRATION_INSERT_DATAS_SCRIPT.sql");
            // Same mapping, so version 3.2.0 gives
            // SqlScripts._3._2._0.MIGRATION_INSERT_DATAS_SCRIPT.sql.
            fileName = Regex.Replace(fileName, @"([\d]+)", @"_$0").Replace("\\", ".").Replace("/", ".");
            return EmbeddedResourceUtils.GetString(this.GetType().Assembly, fileName);
        }

        private Version _GetMinorVersion(String _appVersion) {
            var splittedAppVersion = _appVersion.Split('.');
            // Keeps only the first two dot-separated parts and forces the third to 0. A version
            // with fewer than two parts throws IndexOutOfRangeException, and a non-numeric part
            // throws FormatException, before any SQL is run.
            return new Version(Int32.Parse(splittedAppVersion[0]), Int32.Parse(splittedAppVersion[1]), 0); // Module minor version
        }
    }
}
