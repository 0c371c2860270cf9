/*
 * Reads and writes the settings row of ABS_PARAMS through Dapper over SQL Server, opening a new
 * connection per call from the connection string given at construction. Reads take the TOP 1 row
 * without ORDER BY, while updates target a row by ID, so a caller needs that ID, typically from a
 * prior read or create. The SMTP password is kept out of the general read: it is encrypted on
 * update and decrypted only by its own getter, both through the cipher the constructor creates.
 * The notification email list is stored as JSON text and converted in both directions.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dapper;
using Newtonsoft.Json;
using cadmin_api.Exceptions;
using melvatra.Common.Models;
using melvatra.Common.Utils.string_cipher;

namespace cadmin_api.Data.Dao
{
    public class ParamsDao
    {
        /// <summary>
        /// Used to open a fresh SqlConnection inside each method; no connection is held between
        /// calls.
        /// </summary>
        private readonly string mConnectionString;
        /// <summary>
        /// Shared by the password getter (Decrypt) and the general update (Encrypt), so a stored
        /// password reads back correctly only if it was written through this cipher type.
        /// </summary>
        private readonly IcclStringCipherUtils mStringCipherUtils;
        public ParamsDao(string _connectionString)
        {
            mConnectionString = _connectionString;
            mStringCipherUtils = new cclStringCipherUtils();
        }

        /// <summary>
        /// Maps the first ABS_PARAMS row onto a Model_Params by hand, column by column, and returns
        /// null when the table has no row. SMTP_PASSWORD is not selected, so the returned model
        /// never carries it.
        /// </summary>
        public Model_Params runQuery_doGetParams()
        {
            Model_Params _params = null;
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                connection.Open();
                using (var reader = connection.ExecuteReader(@"
                    SELECT TOP 1 [ID]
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
                    FROM [ABS_PARAMS]"))
                {
                    // Only one row is consumed; with TOP 1 and no ORDER BY, which row comes back
                    // when several exist is left to the server.
                    if (reader.Read())
                    {
                        _params = new Model_Params();
                        // Each optional column is checked with IsDBNull before its typed getter,
                        // since the typed getters throw on a NULL value; a NULL column leaves the
                        // model property at its default.
                        if (!reader.IsDBNull(reader.GetOrdinal("ID")))
                            _params.ID = reader.GetString(reader.GetOrdinal("ID"));
                        if (!reader.IsDBNull(reader.GetOrdinal("NOM_SOCIETE")))
                            _params.NOM_SOCIETE = reader.GetString(reader.GetOrdinal("NOM_SOCIETE"));
                        if (!reader.IsDBNull(reader.GetOrdinal("ADRESSE")))
                            _params.ADRESSE = reader.GetString(reader.GetOrdinal("ADRESSE"));
                        if (!reader.IsDBNull(reader.GetOrdinal("TELEPHONE")))
                            _params.TELEPHONE = reader.GetString(reader.GetOrdinal("TELEPHONE"));
                        if (!reader.IsDBNull(reader.GetOrdinal("INSTALLATION_DIR")))
                            _params.INSTALLATION_DIR = reader.GetString(reader.GetOrdinal("INSTALLATION_DIR"));
                        if (!reader.IsDBNull(reader.GetOrdinal("LOGO")))
                            _params.LOGO = reader.GetString(reader.GetOrdinal("LOGO"));
                        if (!reader.IsDBNull(reader.GetOrdinal("SMTP_HOST")))
                            _params.SMTP_HOST = reader.GetString(reader.GetOrdinal("SMTP_HOST"));
                        // GetInt32 does no conversion, so SMTP_PORT must be stored as an int
                        // column for this read to succeed.
                        if (!reader.IsDBNull(reader.GetOrdinal("SMTP_PORT")))
                            _params.SMTP_PORT = reader.GetInt32(reader.GetOrdinal("SMTP_PORT"));
                        if (!reader.IsDBNull(reader.GetOrdinal("SMTP_USERNAME")))
                            _params.SMTP_USERNAME = reader.GetString(reader.GetOrdinal("SMTP_USERNAME"));
                        if (!reader.IsDBNull(reader.GetOrdinal("DATE_CREATION")))
                            _params.DATE_CREATION = reader.GetDateTime(reader.GetOrdinal("DATE_CREATION"));
                        if (!reader.IsDBNull(reader.GetOrdinal("DATE_MODIFICATION")))
                            _params.DATE_MODIFICATION = reader.GetDateTime(reader.GetOrdinal("DATE_MODIFICATION"));
                        if (!reader.IsDBNull(reader.GetOrdinal("EMAIL_NOTIFICATION")))
                            _params.EMAIL_NOTIFICATION = reader.GetString(reader.GetOrdinal("EMAIL_NOTIFICATION"));
                        if (!reader.IsDBNull(reader.GetOrdinal("EMAIL_SOCIETE")))
                            _params.EMAIL_SOCIETE = reader.GetString(reader.GetOrdinal("EMAIL_SOCIETE"));
                        if (!reader.IsDBNull(reader.GetOrdinal("ADRESSE_GEOGRAPHIQUE")))
                            _params.ADRESSE_GEOGRAPHIQUE = reader.GetString(reader.GetOrdinal("ADRESSE_GEOGRAPHIQUE"));
                        if (!reader.IsDBNull(reader.GetOrdinal("CAURISHUB_VERSION")))
                            _params.CAURISHUB_VERSION = reader.GetString(reader.GetOrdinal("CAURISHUB_VERSION"));
                        // Unlike the columns above, this one is read without a DBNull check;
                        // runQuery_doCreateParams inserts 0 here, which gives a newly created row
                        // a non-null value.
                        _params.FREQUENCE_VERIFICATION_TRIGGERS = reader.GetInt32(reader.GetOrdinal("FREQUENCE_VERIFICATION_TRIGGERS"));
                        // Starts from an empty list so that a NULL column, or text that fails to
                        // parse, still yields a non-null list.
                        _params.NOTIFICATION_EMAILS = new List<string>();
                        if (!reader.IsDBNull(reader.GetOrdinal("NOTIFICATION_EMAILS")))
                        {
                            try
                            {
                                // Expects the JSON array written by runQuery_doUpdateParams, e.g.
                                // ["a@x","b@y"] becomes a two-item list. A parse exception is
                                // caught and the empty list stays, but the JSON literal null
                                // deserializes to a null list.
                                _params.NOTIFICATION_EMAILS = JsonConvert.DeserializeObject<List<string>>(reader.GetString(reader.GetOrdinal("NOTIFICATION_EMAILS")));
                            }
                            catch (Exception) { }
                        }
                        // Defaults to false; the column is read with GetByte, so it must be a
                        // tinyint, and only the value 1 maps to true: 0, 2 or any other byte reads
                        // as false.
                        _params.REACTIVATION_AUTO_TRIGGERS = false;
                        if (!reader.IsDBNull(reader.GetOrdinal("REACTIVATION_AUTO_TRIGGERS")))
                            _params.REACTIVATION_AUTO_TRIGGERS = reader.GetByte(reader.GetOrdinal("REACTIVATION_AUTO_TRIGGERS")) == 1;
                    }
                }

                return _params;
            };
        }
        /// <summary>
        /// Returns the decrypted SMTP_PASSWORD of the first ABS_PARAMS row, or null when the table
        /// is empty or the column is NULL.
        /// </summary>
        public string runQuery_doGetSMTPPassword()
        {
            string _smtpPassword = null;
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                connection.Open();
                using (var reader = connection.ExecuteReader(@"SELECT TOP 1 [SMTP_PASSWORD] FROM [ABS_PARAMS]"))
                {
                    if (reader.Read())
                    {
                        if (!reader.IsDBNull(reader.GetOrdinal("SMTP_PASSWORD")))
                        {
                            // Decrypt reverses the Encrypt applied in runQuery_doUpdateParams.
                            _smtpPassword = mStringCipherUtils.Decrypt(reader.GetString(reader.GetOrdinal("SMTP_PASSWORD")));
                        }
                    }
                }
            }

            return _smtpPassword;
        }
        /// <summary>
        /// Inserts a new settings row with only the company name, install directory, logo and
        /// console version taken from the model, and returns the same model with ID and
        /// DATE_CREATION filled in. FREQUENCE_VERIFICATION_TRIGGERS is fixed to 0; the other
        /// columns get their table defaults.
        /// </summary>
        public Model_Params runQuery_doCreateParams(Model_Params _params)
        {
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                connection.Open();
                // Stamped on the model before the insert so the value written and the value
                // returned to the caller are the same.
                _params.DATE_CREATION = DateTime.Now;
                // The ID is generated server side as a lowercased NEWID() string and read back
                // through OUTPUT INSERTED.[ID]; QuerySingle throws unless exactly one row comes
                // back.
                _params.ID = connection.QuerySingle<string>(@"
                    INSERT INTO [ABS_PARAMS] (
                       [ID]
					  ,[NOM_SOCIETE]
                      ,[INSTALLATION_DIR]
                      ,[DATE_CREATION]
                      ,[LOGO]
                      ,[CONSOLE_VERSION]
                      ,[FREQUENCE_VERIFICATION_TRIGGERS]
                    )
                    OUTPUT INSERTED.[ID]
                    VALUES (
                        LOWER(NEWID()),
                        @NOM_SOCIETE, 
                        @INSTALLATION_DIR, 
                        @DATE_CREATION,
                        @LOGO,
                        @CONSOLE_VERSION,
                        0
                    )", new
                {
                    _params.NOM_SOCIETE,
                    _params.INSTALLATION_DIR,
                    _params.DATE_CREATION,
                    _params.LOGO,
                    _params.CONSOLE_VERSION
                });
            }

            return _params;
        }
        /// <summary>
        /// Overwrites the editable settings of the row whose ID matches _params.ID and returns the
        /// model with DATE_MODIFICATION set. NOM_SOCIETE, INSTALLATION_DIR and DATE_CREATION are
        /// not touched. An ID with no match updates nothing and raises no error.
        /// </summary>
        public Model_Params runQuery_doUpdateParams(Model_Params _params)
        {
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                _params.DATE_MODIFICATION = DateTime.Now;
                connection.Open();
                // Every listed column is written, so a null property clears its column: a null or
                // empty SMTP_PASSWORD writes NULL rather than keeping the stored password, and a
                // null NOTIFICATION_EMAILS writes NULL while a list is stored as its JSON text. A
                // non-empty password is encrypted before being sent.
                connection.Execute(@"
                    UPDATE [ABS_PARAMS] SET 
                        [EMAIL_SOCIETE] = @EMAIL_SOCIETE, 
                        [ADRESSE_GEOGRAPHIQUE] = @ADRESSE_GEOGRAPHIQUE,
                        [TELEPHONE] = @TELEPHONE,
                        [DATE_MODIFICATION] = @DATE_MODIFICATION,
                        [SMTP_HOST] = @SMTP_HOST,
                        [SMTP_PORT] = @SMTP_PORT,
                        [SMTP_USERNAME] = @SMTP_USERNAME,
                        [SMTP_PASSWORD] = @SMTP_PASSWORD,
                        [EMAIL_NOTIFICATION] = @EMAIL_NOTIFICATION,
                        [LOGO] = @LOGO,
                        [CAURISHUB_VERSION] = @CAURISHUB_VERSION,
                        [FREQUENCE_VERIFICATION_TRIGGERS] = @FREQUENCE_VERIFICATION_TRIGGERS,
                        [NOTIFICATION_EMAILS] = @NOTIFICATION_EMAILS,
                        [REACTIVATION_AUTO_TRIGGERS] = @REACTIVATION_AUTO_TRIGGERS
                    WHERE [ID] = @ID", new
                {
                    _params.ID,
                    _params.EMAIL_SOCIETE,
                    _params.ADRESSE_GEOGRAPHIQUE,
                    _params.TELEPHONE,
                    _params.DATE_MODIFICATION,
                    _params.SMTP_HOST,
                    _params.SMTP_PORT,
                    _params.SMTP_USERNAME,
                    SMTP_PASSWORD = !string.IsNullOrEmpty(_params.SMTP_PASSWORD) ? mStringCipherUtils.Encrypt(_params.SMTP_PASSWORD) : null,
                    _params.EMAIL_NOTIFICATION,
                    _params.LOGO,
                    _params.CAURISHUB_VERSION,
                    _params.FREQUENCE_VERIFICATION_TRIGGERS,
                    NOTIFICATION_EMAILS = _params.NOTIFICATION_EMAILS != null ? JsonConvert.SerializeObject(_params.NOTIFICATION_EMAILS) : null,
                    _params.REACTIVATION_AUTO_TRIGGERS
                });
            }

            return _params;
        }
        /// <summary>
        /// Changes only NOM_SOCIETE and DATE_MODIFICATION of the row with _params.ID, leaving the
        /// other settings as stored, and returns the model with the new DATE_MODIFICATION.
        /// </summary>
        public Model_Params runQuery_doUpdateNomSocieteParams(Model_Params _params)
        {
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                _params.DATE_MODIFICATION = DateTime.Now;
                connection.Open();
                connection.Execute(@"
                    UPDATE [ABS_PARAMS] SET 
                        [NOM_SOCIETE] = @NOM_SOCIETE, 
                        [DATE_MODIFICATION] = @DATE_MODIFICATION
                    WHERE [ID] = @ID", new
                {
                    _params.ID,
                    _params.NOM_SOCIETE,
                    _params.DATE_MODIFICATION,
                });
            }

            return _params;
        }
    }
}
