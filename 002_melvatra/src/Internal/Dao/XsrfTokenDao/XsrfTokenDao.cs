/*
 * Stores and retrieves anti-forgery token pairs in ABS_XSRF_TOKENS, keyed by a fresh GUID string.
 * Saving inserts the form token and the optional cookie token with a server-side timestamp and
 * returns the generated key. The two readers later use that key to fetch one token each and return
 * null when the key is unknown.
 */
using melvatra.Common.Utils.string_cipher;
using melvatra.Utils;
using System;
using System.Data.SqlClient;

namespace melvatra.Internal.Dao.XsrfTokenDao
{
    public class XsrfTokenDao : IXsrfTokenDao
    {
        private readonly string mConnectionString;
        private readonly IcclStringCipherUtils mStringCipher;

        public XsrfTokenDao(string connectionString)
        {
            this.mConnectionString = connectionString;
            this.mStringCipher = new cclStringCipherUtils();
        }

        /// <summary>
        /// Takes the key returned by doSaveTokenAction_XsrfToken; null means no row exists for it.
        /// </summary>
        public string doGetXsrfTokenAction_XsrfToken(string _guidToken)
        {
            string retVal = null;
            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT [XSRF_TOKEN]
						  FROM [dbo].[ABS_XSRF_TOKENS]
						  WHERE [ID] = @ID";
                    cmd.Parameters.Add(new SqlParameter("ID", _guidToken));

                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            retVal = DaoUtils.getSafeString(rd, "XSRF_TOKEN");
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Same lookup as above but reads COOKIE_TOKEN, which is NULL in the table when the pair
        /// was saved without a cookie token.
        /// </summary>
        public string doGetCookieTokenAction_XsrfToken(string _guidToken)
        {
            string retVal = null;
            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"SELECT [COOKIE_TOKEN]
						  FROM [dbo].[ABS_XSRF_TOKENS]
						  WHERE [ID] = @ID";
                    cmd.Parameters.Add(new SqlParameter("ID", _guidToken));

                    using (SqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            retVal = DaoUtils.getSafeString(rd, "COOKIE_TOKEN");
                        }
                    }
                }
            }

            return retVal;
        }

        public string doSaveTokenAction_XsrfToken(string _xsrfToken, string _cookieToken)
        {
            // The key is generated here, not by the database, so the caller learns it only from
            // the return value: a 36-character string of hexadecimal groups of 8-4-4-4-12 joined
            // by hyphens.
            string guidToken = Guid.NewGuid().ToString();

            using (SqlConnection conn = new SqlConnection(this.mConnectionString))
            {
                conn.Open();

                using (SqlCommand cmd = conn.CreateCommand())
                {
                    // DATE_CREATION comes from the database server clock through GETDATE(), not
                    // from this machine.
                    cmd.CommandText = @"INSERT INTO [dbo].[ABS_XSRF_TOKENS] (
                                                [ID],
                                                [XSRF_TOKEN],
                                                [COOKIE_TOKEN],
                                                [DATE_CREATION]
                                            ) VALUES (
                                                @ID,
                                                @XSRF_TOKEN,
                                                @COOKIE_TOKEN,
                                                GETDATE()
                                            );";
                    cmd.Parameters.Add(new SqlParameter("ID", guidToken));
                    cmd.Parameters.Add(new SqlParameter("XSRF_TOKEN", _xsrfToken));
                    // A null or empty cookie token is stored as SQL NULL rather than as an empty
                    // string; the XSRF token gets no such check and is bound as given.
                    cmd.Parameters.Add(!String.IsNullOrEmpty(_cookieToken) ? new SqlParameter("COOKIE_TOKEN", _cookieToken) : new SqlParameter("COOKIE_TOKEN", DBNull.Value));
                    cmd.ExecuteNonQuery();
                }
            }

            // Only the key is returned; the tokens themselves are read back through the two
            // getters.
            return guidToken;
        }
    }
}
