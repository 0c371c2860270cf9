/*
 * Reads company database aliases from dbo.ABS_ALIAS for one application, either all of them as a
 * list or a single one chosen by numeric ID or by GUID. The three queries select the same columns
 * and map each row the same way. The stored connection string is decrypted unless the caller asks
 * to leave it out. Each call opens its own connection and disposes it before returning. Integer
 * flag columns become booleans by comparison with 1.
 */
using melvatra.Common.Models;
using melvatra.Common.Utils.string_cipher;
using System.Data.SqlClient;
using System.Collections.Generic;
using System;
using melvatra.Utils;

namespace melvatra.Internal.Dao.AliasDao
{
	internal class AliasDao : IAliasDao
	{
		/// <summary>
		/// Central-database connection string used to open a fresh connection for every query.
		/// </summary>
		private readonly String mConnectionString;
		/// <summary>
		/// Decrypts CONNECTION_STRING values; Decrypt receives the ciphertext alone.
		/// </summary>
		private readonly IcclStringCipherUtils mStringCipher;

		public AliasDao(String connectionString)
		{
			this.mConnectionString = connectionString;
			this.mStringCipher = new cclStringCipherUtils();
		}

		/// <summary>
		/// Returns every alias whose APP_ID matches, in the order the server yields them. When
		/// nothing matches it returns an empty list, never null.
		/// </summary>
		List<Model_Alias> IAliasDao.runQuery_doGetNorsatecModuleAliases(NORSATEC_APPLICATION_ID appId, bool excludeConnectionString)
		{
			List<Model_Alias> aliasList = new List<Model_Alias>();
			using (SqlConnection conn = new SqlConnection(this.mConnectionString))
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = @"SELECT [ID]
												,[GUID]
												,[NOM_BASE]
												,[RAISON_SOCIALE]
												,[CONNECTION_STRING]
												,[DATE_CREATION]
												,[DATE_MODIFICATION]
												,[DATE_SUPPRESSION]
												,[SOMMEIL]
												,[DERNIERE_MAJ]
												,[APP_ID]
												,[IS_CONNECTED]
												,[GESCOM]
												,[CPTA]
												,[PAIE]
												,[IMMO]
												,[MDP]
										  FROM [dbo].[ABS_ALIAS]
										  WHERE [APP_ID] = @APP_ID";
					// The application id is sent as its underlying int value.
					cmd.Parameters.Add(new SqlParameter("APP_ID", ((int)appId)));
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						while (reader.Read())
						{
							// A fresh Model_Alias per row, so no field carries over from the
							// previous row.
							Model_Alias baseAlias = new Model_Alias();
							baseAlias.ID = DaoUtils.getSafeInt(reader, "ID");
							baseAlias.GUID = DaoUtils.getSafeString(reader, "GUID");
							baseAlias.NOM_BASE = DaoUtils.getSafeString(reader, "NOM_BASE");
							baseAlias.RAISON_SOCIALE = DaoUtils.getSafeString(reader, "RAISON_SOCIALE");
							String connStr = DaoUtils.getSafeString(reader, "CONNECTION_STRING");
							// excludeConnectionString lets callers list aliases without decrypting
							// connection strings. CONNECTION_STRING is left unset in that case,
							// and also when the column is NULL or empty.
							if (!String.IsNullOrEmpty(connStr) && !excludeConnectionString)
							{
								// A value that fails to decrypt does not abort the read: the alias
								// is still added, just with CONNECTION_STRING unset.
								try
								{
									baseAlias.CONNECTION_STRING = mStringCipher.Decrypt(connStr);
								}
								catch (Exception)
								{
								}
							}
							// These dates are kept nullable, so a NULL column becomes null here
							// instead of throwing as in the token mapper.
							baseAlias.DATE_CREATION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION");
							baseAlias.DATE_MODIFICATION = DaoUtils.getSafeDateTime(reader, "DATE_MODIFICATION");
							baseAlias.DATE_SUPPRESSION = DaoUtils.getSafeDateTime(reader, "DATE_SUPPRESSION");
							// getSafeInt yields -1 for NULL, so NULL, 0 and any value other than 1
							// (such as 2) all give false. Only exactly 1 gives true.
							baseAlias.SOMMEIL = (DaoUtils.getSafeInt(reader, "SOMMEIL") == 1);
							baseAlias.DERNIERE_MAJ = DaoUtils.getSafeDateTime(reader, "DERNIERE_MAJ");
							// Cast straight from the column value; a NULL APP_ID becomes -1.
							baseAlias.APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(reader, "APP_ID");
							baseAlias.IS_CONNECTED = (DaoUtils.getSafeInt(reader, "IS_CONNECTED") == 1);
							baseAlias.GESCOM = (DaoUtils.getSafeInt(reader, "GESCOM") == 1);
							baseAlias.CPTA = (DaoUtils.getSafeInt(reader, "CPTA") == 1);
							baseAlias.PAIE = (DaoUtils.getSafeInt(reader, "PAIE") == 1);
							baseAlias.IMMO = (DaoUtils.getSafeInt(reader, "IMMO") == 1);
							baseAlias.MDP = (DaoUtils.getSafeInt(reader, "MDP") == 1);
							aliasList.Add(baseAlias);
						}
					}
				}
			}
			return aliasList;
		}

		/// <summary>
		/// Looks up one alias by application and numeric ID. It returns null when no row matches
		/// and maps only the first row if several do.
		/// </summary>
		Model_Alias IAliasDao.runQuery_doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID appId, int baseId, bool excludeConnectionString)
		{
			Model_Alias baseAlias = null;
			using (SqlConnection conn = new SqlConnection(this.mConnectionString))
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = @"SELECT [ID]
												,[GUID]
												,[NOM_BASE]
												,[RAISON_SOCIALE]
												,[CONNECTION_STRING]
												,[DATE_CREATION]
												,[DATE_MODIFICATION]
												,[DATE_SUPPRESSION]
												,[SOMMEIL]
												,[DERNIERE_MAJ]
												,[APP_ID]
												,[IS_CONNECTED]
												,[GESCOM]
												,[CPTA]
												,[PAIE]
												,[IMMO]
												,[MDP]
										  FROM [dbo].[ABS_ALIAS]
										  WHERE [APP_ID] = @APP_ID AND [ID] = @ID";
					cmd.Parameters.Add(new SqlParameter("APP_ID", (int)appId));
					// Both conditions must hold, so an ID that belongs to another application
					// yields null.
					cmd.Parameters.Add(new SqlParameter("ID", baseId));
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						if (reader.Read())
						{
							baseAlias = new Model_Alias();
							baseAlias.ID = DaoUtils.getSafeInt(reader, "ID");
							baseAlias.GUID = DaoUtils.getSafeString(reader, "GUID");
							baseAlias.NOM_BASE = DaoUtils.getSafeString(reader, "NOM_BASE");
							baseAlias.RAISON_SOCIALE = DaoUtils.getSafeString(reader, "RAISON_SOCIALE");
							String connStr = DaoUtils.getSafeString(reader, "CONNECTION_STRING");
							// Same rule as in the list query: decrypt only when asked to and when
							// the column has text. A failed decryption leaves CONNECTION_STRING
							// unset.
							if (!String.IsNullOrEmpty(connStr) && !excludeConnectionString)
							{
								try
								{
									baseAlias.CONNECTION_STRING = mStringCipher.Decrypt(connStr);
								}
								catch (Exception) { }
							}
							baseAlias.DATE_CREATION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION");
							baseAlias.DATE_MODIFICATION = DaoUtils.getSafeDateTime(reader, "DATE_MODIFICATION");
							baseAlias.DATE_SUPPRESSION = DaoUtils.getSafeDateTime(reader, "DATE_SUPPRESSION");
							baseAlias.SOMMEIL = (DaoUtils.getSafeInt(reader, "SOMMEIL") == 1);
							baseAlias.DERNIERE_MAJ = DaoUtils.getSafeDateTime(reader, "DERNIERE_MAJ");
							baseAlias.APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(reader, "APP_ID");
							baseAlias.IS_CONNECTED = (DaoUtils.getSafeInt(reader, "IS_CONNECTED") == 1);
							baseAlias.GESCOM = (DaoUtils.getSafeInt(reader, "GESCOM") == 1);
							baseAlias.CPTA = (DaoUtils.getSafeInt(reader, "CPTA") == 1);
							baseAlias.PAIE = (DaoUtils.getSafeInt(reader, "PAIE") == 1);
							baseAlias.IMMO = (DaoUtils.getSafeInt(reader, "IMMO") == 1);
							baseAlias.MDP = (DaoUtils.getSafeInt(reader, "MDP") == 1);
						}
					}
				}
			}
			return baseAlias;
		}

		/// <summary>
		/// Same as the ID overload, but the row is chosen by GUID. It returns null when nothing
		/// matches.
		/// </summary>
		Model_Alias IAliasDao.runQuery_doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID appId, String baseGuid, bool excludeConnectionString)
		{
			Model_Alias baseAlias = null;
			using (SqlConnection conn = new SqlConnection(this.mConnectionString))
			{
				conn.Open();
				using (SqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = @"SELECT [ID]
												,[GUID]
												,[NOM_BASE]
												,[RAISON_SOCIALE]
												,[CONNECTION_STRING]
												,[DATE_CREATION]
												,[DATE_MODIFICATION]
												,[DATE_SUPPRESSION]
												,[SOMMEIL]
												,[DERNIERE_MAJ]
												,[APP_ID]
												,[IS_CONNECTED]
												,[GESCOM]
												,[CPTA]
												,[PAIE]
												,[IMMO]
												,[MDP]
										  FROM [dbo].[ABS_ALIAS]
										  WHERE [APP_ID] = @APP_ID AND [GUID] = @GUID";
					cmd.Parameters.Add(new SqlParameter("APP_ID", (int)appId));
					cmd.Parameters.Add(new SqlParameter("GUID", baseGuid));
					using (SqlDataReader reader = cmd.ExecuteReader())
					{
						// Only the first matching row is mapped.
						if (reader.Read())
						{
							baseAlias = new Model_Alias();
							baseAlias.ID = DaoUtils.getSafeInt(reader, "ID");
							baseAlias.GUID = DaoUtils.getSafeString(reader, "GUID");
							baseAlias.NOM_BASE = DaoUtils.getSafeString(reader, "NOM_BASE");
							baseAlias.RAISON_SOCIALE = DaoUtils.getSafeString(reader, "RAISON_SOCIALE");
							String connStr = DaoUtils.getSafeString(reader, "CONNECTION_STRING");
							// Decryption here follows the same condition and silent failure
							// handling as the other two queries.
							if (!String.IsNullOrEmpty(connStr) && !excludeConnectionString)
							{
								try
								{
									baseAlias.CONNECTION_STRING = mStringCipher.Decrypt(connStr);
								}
								catch (Exception) { }
							}
							baseAlias.DATE_CREATION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION");
							baseAlias.DATE_MODIFICATION = DaoUtils.getSafeDateTime(reader, "DATE_MODIFICATION");
							baseAlias.DATE_SUPPRESSION = DaoUtils.getSafeDateTime(reader, "DATE_SUPPRESSION");
							baseAlias.SOMMEIL = (DaoUtils.getSafeInt(reader, "SOMMEIL") == 1);
							baseAlias.DERNIERE_MAJ = DaoUtils.getSafeDateTime(reader, "DERNIERE_MAJ");
							baseAlias.APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(reader, "APP_ID");
							baseAlias.IS_CONNECTED = (DaoUtils.getSafeInt(reader, "IS_CONNECTED") == 1);
							baseAlias.GESCOM = (DaoUtils.getSafeInt(reader, "GESCOM") == 1);
							baseAlias.CPTA = (DaoUtils.getSafeInt(reader, "CPTA") == 1);
							baseAlias.PAIE = (DaoUtils.getSafeInt(reader, "PAIE") == 1);
							baseAlias.IMMO = (DaoUtils.getSafeInt(reader, "IMMO") == 1);
							baseAlias.MDP = (DaoUtils.getSafeInt(reader, "MDP") == 1);
						}
					}
				}
			}
			return baseAlias;
		}
	}
}
