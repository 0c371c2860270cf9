/*
 * Loads one row of ABS_APPS_TOKENS by its ID and maps it into a Model_AppToken, returning null
 * when no row matches. Both lookups run the same parameterised SELECT on a connection opened for
 * that call and share one private mapper. They differ only in whether an encryption key is passed
 * on. The encrypted APP_TOKEN_PARAMS JSON is decrypted and deserialised only when that key is
 * given.
 */
using melvatra.Common.Models;
using melvatra.Common.Utils.string_cipher;
using melvatra.Utils;
using Newtonsoft.Json;
using System;
using System.Data.SqlClient;

namespace melvatra.Internal.Dao.AppTokenDao
{
	internal class AppTokenDao : IAppTokenDao
	{
		/// <summary>
		/// Connection string to the central database; each query builds, opens and disposes its own
		/// SqlConnection from it, so the instance never holds an open connection.
		/// </summary>
		private readonly string mConnectionString;

		public AppTokenDao(string connectionString)
		{
			this.mConnectionString = connectionString;
		}

		/// <summary>
		/// Key-less lookup: APP_TOKEN_PARAMS stays unset even when the column holds data, because
		/// the mapper's key parameter then defaults to null.
		/// </summary>
		Model_AppToken IAppTokenDao.runQuery_doGetAppToken(string appTokenId)
		{
			Model_AppToken tokenModel = null;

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
                                            WHERE [ID] = @APP_TOKEN_ID";
					cmd.Parameters.Add(new SqlParameter("APP_TOKEN_ID", appTokenId));

					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						// Only the first row read is mapped; any further rows with the same ID are
						// ignored.
						if (reader.Read())
						{
							tokenModel = this._GetAppTokenFromSqlDataReader(reader);
						}
					}
				}
			}

			return tokenModel;
		}

		/// <summary>
		/// Same query as the key-less overload; the only difference is that _encryptionKey is
		/// handed to the mapper so APP_TOKEN_PARAMS can be decrypted.
		/// </summary>
		Model_AppToken IAppTokenDao.runQuery_doGetAppToken(string appTokenId, string _encryptionKey)
		{
			Model_AppToken tokenModel = null;
			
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
                                            WHERE [ID] = @APP_TOKEN_ID";
					cmd.Parameters.Add(new SqlParameter("APP_TOKEN_ID", appTokenId));

					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							tokenModel = this._GetAppTokenFromSqlDataReader(reader, _encryptionKey);
						}
					}
				}
			}

			return tokenModel;
		}

		/// <summary>
		/// Reads columns by name, so any query feeding this mapper must select every column used
		/// here or GetOrdinal throws.
		/// </summary>
		private Model_AppToken _GetAppTokenFromSqlDataReader(SqlDataReader _reader, string _encryptionKey = null)
		{
			Model_AppToken tokenModel = new Model_AppToken();
			tokenModel.ID = DaoUtils.getSafeString(_reader, "ID");
			tokenModel.APP_TOKEN = DaoUtils.getSafeString(_reader, "APP_TOKEN");
			// Both dates must be non-NULL: getSafeDateTime returns null for DBNull, and .Value on
			// that null throws InvalidOperationException.
			tokenModel.DATE_CREATION = DaoUtils.getSafeDateTime(_reader, "DATE_CREATION").Value;
			tokenModel.DATE_EXPIRATION = DaoUtils.getSafeDateTime(_reader, "DATE_EXPIRATION").Value;

			// A NULL id column reads as -1 through getSafeInt and is cast unchanged.
			tokenModel.APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(_reader, "APP_ID");
			tokenModel.TARGET_APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(_reader, "TARGET_APP_ID");

			tokenModel.TENANT_ID = DaoUtils.getSafeString(_reader, "TENANT_ID");
			String appTokenParams = DaoUtils.getSafeString(_reader, "APP_TOKEN_PARAMS");
			// An empty column or a missing key leaves APP_TOKEN_PARAMS unset. Otherwise the text
			// is decrypted with the key and parsed as JSON, and an exception from either step
			// leaves the method.
			if (!string.IsNullOrEmpty(appTokenParams) && !string.IsNullOrEmpty(_encryptionKey))
				tokenModel.APP_TOKEN_PARAMS = JsonConvert.DeserializeObject<Model_AppTokenParams>(cclStringCipherUtils.Decrypt(appTokenParams, _encryptionKey));

			return tokenModel;
		}
	}
}
