/*
 * Fetches one application's licence key from ABS_APPS by its numeric application id and returns it
 * decrypted, or null when no row matches.
 */
using melvatra.Common.Models;
using melvatra.Common.Utils.string_cipher;
using melvatra.Utils;
using System;
using System.Data.SqlClient;

namespace melvatra.Internal.Dao.AppDao
{
	internal class AppDao : IAppDao
	{
		/// <summary>
		/// Decrypt is called here with the stored text only; no key is passed in, unlike the token
		/// lookup.
		/// </summary>
		private readonly IcclStringCipherUtils mStringCipherUtils;
		private readonly string mConnectionString;

		public AppDao(string connectionString)
		{
			this.mStringCipherUtils = new cclStringCipherUtils();
			this.mConnectionString = connectionString;
		}

		public String runQuery_GetAppLicenceKeyAction(NORSATEC_APPLICATION_ID _appId)
		{
			String licenceKey = null;
			using (SqlConnection conn = new SqlConnection(this.mConnectionString))
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT [APP_LICENCE_KEY] FROM [ABS_APPS] WHERE [APP_ID] = @APP_ID";
					cmd.Parameters.Add(new SqlParameter("APP_ID", (int)_appId));
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							licenceKey = DaoUtils.getSafeString(reader, "APP_LICENCE_KEY");
							// A NULL column comes back as an empty string and is returned
							// undecrypted. Callers therefore see null for a missing row and an
							// empty string for a row without a key.
							if (!String.IsNullOrEmpty(licenceKey))
								licenceKey = this.mStringCipherUtils.Decrypt(licenceKey);
						}
					}
				}
			}
			return licenceKey;
		}
	}
}
