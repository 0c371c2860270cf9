/*
 * Loads the SMTP settings from the parameters table into an email configuration and decrypts the
 * stored password on the way out. Returns null when the table has no row.
 */
using melvatra.Common.Utils.EmailUtils;
using melvatra.Common.Utils.string_cipher;
using melvatra.Utils;
using System;
using System.Data.SqlClient;

namespace melvatra.Internal.Dao.ParamsDao
{
    class ParamsDao : IParamsDao
    {
        private readonly string mConnectionString;
        /// <summary>
        /// Used only to decrypt SMTP_PASSWORD.
        /// </summary>
        private readonly IcclStringCipherUtils mStringCipher;

        public ParamsDao(string connectionString)
        {
            this.mConnectionString = connectionString;
            this.mStringCipher = new cclStringCipherUtils();
        }

        public cclEmailConfig runQuery_doGetEmailConfigAction()
        {
            cclEmailConfig emailConfig = null;

            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT TOP 1 [SMTP_HOST],[SMTP_PORT],[SMTP_USERNAME],[SMTP_PASSWORD],[EMAIL_NOTIFICATION] FROM [ABS_PARAMS]";
                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        // A while loop over a TOP 1 query runs at most once, so the result is
                        // either null or one filled configuration.
                        while (rd.Read())
                        {
                            emailConfig = new cclEmailConfig();
                            emailConfig.SMTP_HOST = DaoUtils.getSafeString(rd, "SMTP_HOST");
                            emailConfig.SMTP_PORT = DaoUtils.getSafeInt(rd, "SMTP_PORT");
                            emailConfig.SMTP_USERNAME = DaoUtils.getSafeString(rd, "SMTP_USERNAME");
                            emailConfig.SMTP_PASSWORD = DaoUtils.getSafeString(rd, "SMTP_PASSWORD");

                            // A NULL or empty password is left as it is and never sent to the
                            // cipher. Any other value is replaced by its decrypted text, so
                            // callers receive the decrypted form.
                            if (!String.IsNullOrEmpty(emailConfig.SMTP_PASSWORD))
                                emailConfig.SMTP_PASSWORD = this.mStringCipher.Decrypt(emailConfig.SMTP_PASSWORD);

                            emailConfig.EMAIL_NOTIFICATION = DaoUtils.getSafeString(rd, "EMAIL_NOTIFICATION");
                        }
                    }
                }
            }

            // Null here means ABS_PARAMS returned no row.
            return emailConfig;
        }
    }
}
