/*
 * Reads and writes rows of the ABS_ALIAS table through the connection string given to the
 * constructor. It also inspects other SQL Server databases through connection strings passed to
 * individual calls. Every method opens its own connection in a using block, so calls share only
 * the stored connection string and the cipher helper. Rows are mapped by _ParseAlias, which
 * decrypts the stored connection string, and runQuery_doUpdateAliasAction encrypts it with the
 * same helper when writing. Batch creation funnels each row through runQuery_doCreateAliasAction
 * inside one transaction. The remaining methods query sys.databases and column metadata to report
 * which tables and columns a database has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using melvatra.Common.Models;
using melvatra.Utils;

namespace cadmin_api.Data.Dao {

	public class AliasDao {

		private readonly string mConnectionString;
		/// <summary>
		/// Used in both directions: Decrypt when reading CONNECTION_STRING in _ParseAlias and
		/// Encrypt when writing it in runQuery_doUpdateAliasAction, so the two operations must stay
		/// inverse for round trips to work.
		/// </summary>
		private readonly melvatra.Common.Utils.string_cipher.IcclStringCipherUtils mStringCipherUtils;

		public AliasDao(string _connectionString) {
			this.mConnectionString = _connectionString;
			this.mStringCipherUtils = new melvatra.Common.Utils.string_cipher.cclStringCipherUtils();
        }

		/// <summary>
		/// Maps the reader's current row and expects all seventeen selected columns; GetOrdinal
		/// throws if any is missing from the SELECT. ID, GUID, NOM_BASE, DATE_CREATION, APP_ID and
		/// IS_CONNECTED are read without a null check, so a NULL in one of them throws. The other
		/// columns keep the model's default value when NULL.
		/// </summary>
		private Model_Alias _ParseAlias(IDataReader _reader) {
			Model_Alias alias = new Model_Alias();
			alias.ID = _reader.GetInt32(_reader.GetOrdinal("ID"));
			alias.GUID = _reader.GetString(_reader.GetOrdinal("GUID"));
			alias.NOM_BASE = _reader.GetString(_reader.GetOrdinal("NOM_BASE"));
            if(!_reader.IsDBNull(_reader.GetOrdinal("RAISON_SOCIALE"))) {
				alias.RAISON_SOCIALE = _reader.GetString(_reader.GetOrdinal("RAISON_SOCIALE"));
            }
            if(!_reader.IsDBNull(_reader.GetOrdinal("CONNECTION_STRING"))) {
				// A non-null value is passed to Decrypt as is, so the column is expected to hold
				// text produced by the matching Encrypt call.
				alias.CONNECTION_STRING = this.mStringCipherUtils.Decrypt(_reader.GetString(_reader.GetOrdinal("CONNECTION_STRING")));
            }
			alias.DATE_CREATION = _reader.GetDateTime(_reader.GetOrdinal("DATE_CREATION"));
			if(!_reader.IsDBNull(_reader.GetOrdinal("DATE_MODIFICATION"))) {
				alias.DATE_MODIFICATION = _reader.GetDateTime(_reader.GetOrdinal("DATE_MODIFICATION"));
			}
			if (!_reader.IsDBNull(_reader.GetOrdinal("DATE_SUPPRESSION"))) {
				alias.DATE_SUPPRESSION = _reader.GetDateTime(_reader.GetOrdinal("DATE_SUPPRESSION"));
			}
			if (!_reader.IsDBNull(_reader.GetOrdinal("SOMMEIL"))) {
				// GetByte requires a tinyint-compatible column; only 1 becomes true, so a stored 2
				// would read as false.
				alias.SOMMEIL = _reader.GetByte(_reader.GetOrdinal("SOMMEIL")) == 1;
			}
			if (!_reader.IsDBNull(_reader.GetOrdinal("DERNIERE_MAJ"))) {
				alias.DERNIERE_MAJ = _reader.GetDateTime(_reader.GetOrdinal("DERNIERE_MAJ"));
			}
			// The byte is cast to the enum without a range check, so a value with no named member
			// still yields an enum value.
			alias.APP_ID = (NORSATEC_APPLICATION_ID)_reader.GetByte(_reader.GetOrdinal("APP_ID"));
            alias.IS_CONNECTED = _reader.GetByte(_reader.GetOrdinal("IS_CONNECTED")) == 1;
			if (!_reader.IsDBNull(_reader.GetOrdinal("GESCOM"))) {
				alias.GESCOM = _reader.GetByte(_reader.GetOrdinal("GESCOM")) == 1;
            }
			if (!_reader.IsDBNull(_reader.GetOrdinal("CPTA"))) {
				alias.CPTA = _reader.GetByte(_reader.GetOrdinal("CPTA")) == 1;
			}
			if (!_reader.IsDBNull(_reader.GetOrdinal("PAIE"))) {
				alias.PAIE = _reader.GetByte(_reader.GetOrdinal("PAIE")) == 1;
			}
			if (!_reader.IsDBNull(_reader.GetOrdinal("IMMO"))) {
				alias.IMMO = _reader.GetByte(_reader.GetOrdinal("IMMO")) == 1;
			}
			if (!_reader.IsDBNull(_reader.GetOrdinal("MDP"))) {
				alias.MDP = _reader.GetByte(_reader.GetOrdinal("MDP")) == 1;
			}
            return alias;
        }
        
		public List<Model_Alias> runQuery_doGetAliases(QueryParams.QueryParams_Alias _queryParams = null) {
			List<Model_Alias> aliases = new List<Model_Alias>();
			using(SqlConnection conn = new SqlConnection(this.mConnectionString)) {
				Dictionary<string, dynamic> queryParams = new Dictionary<string, dynamic>();
				string cmdText = @"
                     SELECT [ID]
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
                    FROM [ABS_ALIAS]
                    WHERE 1=1";
				if(_queryParams != null) {
					// Zero means "no filter", so an application id whose numeric value is 0 cannot
					// be used to narrow the result.
					if(_queryParams.APP_ID != 0) {
						cmdText += " AND [APP_ID] = @APP_ID";
						queryParams.Add("APP_ID", _queryParams.APP_ID);
					}
					// A false flag drops the filter rather than selecting disconnected rows.
					if(_queryParams.IS_CONNECTED) {
						cmdText += " AND [IS_CONNECTED] = 1";
					}
                }
                cmdText += " ORDER BY ID ASC";
				conn.Open();
				// Dapper binds each dictionary key as a parameter of the same name, so the key
				// "APP_ID" supplies @APP_ID.
				using(IDataReader reader = conn.ExecuteReader(cmdText, queryParams)) {
					while(reader.Read()) {
						Model_Alias alias = this._ParseAlias(reader);
						aliases.Add(alias);
					}
                }
            }
			return aliases;
        }
        
		/// <summary>
		/// The query matches runQuery_doGetAliases, but the application filter is mandatory and is
		/// applied even when the id's value is 0.
		/// </summary>
		public List<Model_Alias> runQuery_doGetAliasesOfApplication(NORSATEC_APPLICATION_ID _appId) {
			List<Model_Alias> aliases = new List<Model_Alias>();
			using(SqlConnection conn = new SqlConnection(this.mConnectionString)) {
				Dictionary<string, dynamic> queryParams = new Dictionary<string, dynamic>() {
					{ "APP_ID", _appId }
				};
				string cmdText = @"
                    SELECT [ID]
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
                    FROM [ABS_ALIAS]
                    WHERE [APP_ID] = @APP_ID
					ORDER BY [ID] ASC";
				conn.Open();
				using(IDataReader reader = conn.ExecuteReader(cmdText, queryParams)) {
					while(reader.Read()) {
						Model_Alias alias = this._ParseAlias(reader);
						aliases.Add(alias);
					}
                }
            }
			return aliases;
		}

		/// <summary>
		/// COUNT always returns one row, so Read succeeds and the method returns 0 when no
		/// connected aliases exist.
		/// </summary>
		public int runQuery_doCountInstalledAlias() {
			int countInstalledAlias = 0;
			using(SqlConnection conn = new SqlConnection(this.mConnectionString)) {
				string cmdText = "SELECT COUNT([ID]) AS COUNT_APPS FROM [ABS_ALIAS] WHERE [IS_CONNECTED] = 1";
				conn.Open();
				using(IDataReader reader = conn.ExecuteReader(cmdText)) {
					if(reader.Read()) {
						countInstalledAlias = melvatra.Utils.DaoUtils.getSafeInt(reader, "COUNT_APPS");
					}
				}
			}
			return countInstalledAlias;
        }

		/// <summary>
		/// Returns null when no row matches the GUID. If several rows share the GUID, the loop
		/// overwrites the result each time and the last row read is returned.
		/// </summary>
		public Model_Alias runQuery_doGetAliasByGuid(string _aliasGuid) {
			Model_Alias alias = null;
			using(SqlConnection conn = new SqlConnection(this.mConnectionString)) {
				Dictionary<string, dynamic> queryParams = new Dictionary<string, dynamic>() {
					{ "GUID", _aliasGuid }
				};
				string cmdText = @"
                    SELECT [ID]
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
                    FROM [ABS_ALIAS]
                    WHERE [GUID] = @GUID";
				conn.Open();
				using(IDataReader reader = conn.ExecuteReader(cmdText, queryParams)) {
					while(reader.Read()) {
						alias = this._ParseAlias(reader);
					}
                }
            }
			return alias;
		}

		/// <summary>
		/// Lists every database on the server reached by the argument, not by the stored connection
		/// string. The inner CASE evaluates OBJECT_ID only when state_desc is ONLINE and yields
		/// NULL otherwise, so an offline database reports 0 for every flag. A flag is 1 when the
		/// named dbo table exists as a user table ('U').
		/// </summary>
		public List<Model_AliasSqlDatabase> runQuery_doGetAliasSqlDatabases(string _connectionString) {
			List<Model_AliasSqlDatabase> aliasDbs = new List<Model_AliasSqlDatabase>();
			using(SqlConnection conn = new SqlConnection(_connectionString)) {
				conn.Open();
				using(SqlCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = @"SELECT 
											NAME, 
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[F_DOCENTETE]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS GESCOM, 
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[F_ECRITUREC]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS CPTA,
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[T_CUMSAL]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS PAIE,
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[F_IMMOBILISATION]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS IMMO,
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[F_ELOTS]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS MDP
										FROM sys.databases 
										ORDER BY NAME";
					using(SqlDataReader reader = cmd.ExecuteReader()) {
						while(reader.Read()) {
							Model_AliasSqlDatabase aliasDb = new Model_AliasSqlDatabase();
							aliasDb.DATABASE_NAME = reader.getSafeString("NAME");
							aliasDb.GESCOM = reader.getSafeInt("GESCOM") == 1;
							aliasDb.CPTA = reader.getSafeInt("CPTA") == 1;
							aliasDb.PAIE = reader.getSafeInt("PAIE") == 1;
							aliasDb.IMMO = reader.getSafeInt("IMMO") == 1;
							aliasDb.MDP = reader.getSafeInt("MDP") == 1;
							aliasDbs.Add(aliasDb);
                        }
                    }
                }
            }
			return aliasDbs;
		}

		/// <summary>
		/// Uses the same per-database flags as runQuery_doGetAliasSqlDatabases, restricted to one
		/// name. Returns null when no database has that name.
		/// </summary>
		public Model_AliasSqlDatabase runQuery_doGetAliasSqlDatabase(string _connectionString, string dbName) {
			Model_AliasSqlDatabase aliasDb = null;
			using(SqlConnection conn = new SqlConnection(_connectionString)) {
				conn.Open();
				using(SqlCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = @"SELECT 
											NAME, 
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[F_DOCENTETE]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS GESCOM, 
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[F_ECRITUREC]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS CPTA,
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[T_CUMSAL]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS PAIE,
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[F_IMMOBILISATION]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS IMMO,
											CASE WHEN (CASE WHEN state_desc = 'ONLINE' THEN OBJECT_ID(QUOTENAME(name) + '.[dbo].[F_ELOTS]', 'U') END) IS NOT NULL THEN 1 ELSE 0 END AS MDP
										FROM sys.databases 
										WHERE NAME = @name";
					cmd.Parameters.Add(new SqlParameter("name", dbName));
					using(SqlDataReader reader = cmd.ExecuteReader()) {
						while(reader.Read()) {
							aliasDb = new Model_AliasSqlDatabase();
							aliasDb.DATABASE_NAME = reader.getSafeString("NAME");
							aliasDb.GESCOM = reader.getSafeInt("GESCOM") == 1;
							aliasDb.CPTA = reader.getSafeInt("CPTA") == 1;
							aliasDb.PAIE = reader.getSafeInt("PAIE") == 1;
							aliasDb.IMMO = reader.getSafeInt("IMMO") == 1;
							aliasDb.MDP = reader.getSafeInt("MDP") == 1;
                        }
                    }
                }
			}
			return aliasDb;
		}

		/// <summary>
		/// Reads only the first row returned from T_PSC in the database behind the argument. The
		/// result is null when the table is empty.
		/// </summary>
		public string runQuery_doGetRaisonSocialFromPaieDatabase(string _connectionString) {
			string raisonSocial = null;
			using(SqlConnection conn = new SqlConnection(_connectionString)) {
				conn.Open();
				using(SqlCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = @"SELECT [RaisonSocial] FROM [dbo].[T_PSC]";
					using(SqlDataReader reader = cmd.ExecuteReader()) {
						if(reader.Read()) {
							raisonSocial = reader.getSafeString("RaisonSocial");
						}
                    }
                }
			}
			return raisonSocial;
		}

		/// <summary>
		/// Follows the same pattern as the method above, reading D_RaisonSoc from the first row of
		/// P_DOSSIER.
		/// </summary>
		public string runQuery_doGetRaisonSocialFromERPDatabase(string _connectionString) {
			string raisonSocial = null;
			using(SqlConnection conn = new SqlConnection(_connectionString)) {
				conn.Open();
				using(SqlCommand cmd = conn.CreateCommand()) {
					cmd.CommandText = @"SELECT [D_RaisonSoc] FROM [dbo].[P_DOSSIER]";
					using(SqlDataReader reader = cmd.ExecuteReader()) {
						if(reader.Read()) {
							raisonSocial = reader.getSafeString("D_RaisonSoc");
						}
                    }
                }
			}
			return raisonSocial;
		}

		/// <summary>
		/// All inserts share one connection and one transaction, so the batch is stored entirely or
		/// not at all. On the first exception the transaction is rolled back and the error is
		/// rethrown as CustomInternalException with the original message and stack trace. The same
		/// list instance is returned without the server-generated ID or GUID filled in.
		/// </summary>
		public List<Model_Alias> runQuery_doCreateAliasesAction(List<Model_Alias> aliases) {
			using(SqlConnection conn = new SqlConnection(this.mConnectionString)) {
				conn.Open();
				// The command does not run SQL here. It only carries the connection and
				// transaction to runQuery_doCreateAliasAction.
				SqlCommand command = conn.CreateCommand();
				SqlTransaction transaction = conn.BeginTransaction("CadminTransaction");

				command.Connection = conn;
				command.Transaction = transaction;

				try {
					aliases.ForEach(_alias => this.runQuery_doCreateAliasAction(_alias, command));
					transaction.Commit();
				} catch(Exception e) {
					transaction.Rollback();
					throw new melvatra.Common.Exceptions.CustomInternalException(Exceptions.CommonErrorCodes.ERR_SQL_EXECUTION_EXCEPTION, e.Message, e.StackTrace);
                }
            }
			return aliases;
		}
        
		/// <summary>
		/// The caller must pass a command whose Transaction belongs to its Connection. SqlClient
		/// rejects statements on a connection with an open local transaction unless that
		/// transaction is supplied, which is why command.Transaction is passed to Execute. The GUID
		/// is generated server-side as a lowercase NEWID, and IS_CONNECTED is stored as the literal
		/// 0.
		/// </summary>
		public void runQuery_doCreateAliasAction(Model_Alias _alias, SqlCommand command) {
			SqlConnection conn = command.Connection;
			conn.Execute(@"
				INSERT INTO [ABS_ALIAS] (
					 [GUID]
					,[NOM_BASE]
					,[RAISON_SOCIALE]
					,[DATE_CREATION]
					,[APP_ID]
					,[IS_CONNECTED]
				)
				VALUES (
					LOWER(NEWID()), 
					@NOM_BASE, 
					@RAISON_SOCIALE, 
					@DATE_CREATION, 
					@APP_ID, 
					0
				)", new {
					NOM_BASE = _alias.NOM_BASE,
					RAISON_SOCIALE = _alias.RAISON_SOCIALE,
					DATE_CREATION = _alias.DATE_CREATION,
					APP_ID = _alias.APP_ID,
					IS_CONNECTED = _alias.IS_CONNECTED
				}, command.Transaction);
        }

		/// <summary>
		/// Overwrites every listed column of the row with the given ID, including with nulls taken
		/// from the model. GUID, DATE_CREATION, APP_ID, SOMMEIL and DATE_SUPPRESSION are left
		/// untouched. The affected row count is not checked, so an unknown ID updates nothing and
		/// the same object is still returned.
		/// </summary>
		public Model_Alias runQuery_doUpdateAliasAction(Model_Alias _alias) {
			using(SqlConnection conn = new SqlConnection(this.mConnectionString)) {
				conn.Open();
				conn.Execute(@"
                    UPDATE [ABS_ALIAS] SET 
                        [NOM_BASE] = @NOM_BASE, 
                        [RAISON_SOCIALE] = @RAISON_SOCIALE, 
                        [CONNECTION_STRING] = @CONNECTION_STRING, 
                        [DERNIERE_MAJ] = @DERNIERE_MAJ,
                        [IS_CONNECTED] = @IS_CONNECTED,
                        [GESCOM] = @GESCOM,
                        [CPTA] = @CPTA,
                        [PAIE] = @PAIE,
                        [IMMO] = @IMMO,
                        [MDP] = @MDP
                    WHERE [ID] = @ID", new {
						ID = _alias.ID,
						NOM_BASE = _alias.NOM_BASE,
						RAISON_SOCIALE = _alias.RAISON_SOCIALE,
						CONNECTION_STRING = (string.IsNullOrEmpty(_alias.CONNECTION_STRING) == false ? mStringCipherUtils.Encrypt(_alias.CONNECTION_STRING) : null),
						DERNIERE_MAJ = _alias.DERNIERE_MAJ,
						IS_CONNECTED = _alias.IS_CONNECTED,
						GESCOM = _alias.GESCOM,
						CPTA = _alias.CPTA,
						PAIE = _alias.PAIE,
						IMMO = _alias.IMMO,
						MDP = _alias.MDP
					});
            }
			return _alias;
        }
        
		/// <summary>
		/// Removes every alias row of the given application in one statement.
		/// </summary>
		public void runQuery_doDeleteAliasOfAppAction(NORSATEC_APPLICATION_ID _appId) {
			using(SqlConnection conn = new SqlConnection(this.mConnectionString)) {
				conn.Open();
				conn.Execute(@"DELETE FROM [ABS_ALIAS] WHERE [APP_ID] = @APP_ID", new {
					APP_ID = _appId
				});
            }
        }
        
		/// <summary>
		/// Only the model's ID is used to select the row to delete.
		/// </summary>
		public void runQuery_doDeleteAliasAction(Model_Alias _alias) {
			using(SqlConnection conn = new SqlConnection(this.mConnectionString)) {
				conn.Open();
				conn.Execute(@"DELETE FROM [ABS_ALIAS] WHERE [ID] = @ID", new {
					ID = _alias.ID
				});
            }
        }

		public bool runQuery_doCheckIfAliasHasRequiredGescomColumnsAction(SqlConnectionStringBuilder _csBuilderToAliasDB) {
			bool aliasIsMinimumV5 = true;
			using(SqlConnection conn = new SqlConnection(_csBuilderToAliasDB.ConnectionString)) {
				List<Dictionary<string, string>> columnChecks = new List<Dictionary<string, string>>() {
					new Dictionary<string, string>() {
						{ "TABLE_NAME", "F_DOCENTETE" },
						{ "COLUMN_NAME", "DO_TotalTTC" }
					},
					new Dictionary<string, string>() {
						{ "TABLE_NAME", "F_DOCENTETE" },
						{ "COLUMN_NAME", "DO_NetAPayer" }
					}
				};
				Dictionary<string, dynamic> queryParams = new Dictionary<string, dynamic>();
				List<string> selectColumns = columnChecks.Select((columnCheck, index) => {
					// The table name is qualified with the bracketed catalog from the builder, so
					// COL_LENGTH looks in that database, for example "[My-Db].dbo.F_DOCENTETE".
					queryParams.Add($"TABLE_{index}", $"[{_csBuilderToAliasDB.InitialCatalog.Replace("]", "]]")}].dbo.{columnCheck["TABLE_NAME"]}");
					queryParams.Add($"COLUMN_{index}", columnCheck["COLUMN_NAME"]);
					// The result column is aliased with the literal column name, which must be a
					// valid identifier and unique in the list, because the same key is later
					// looked up with GetOrdinal.
					return $"CASE WHEN COL_LENGTH(@TABLE_{index}, @COLUMN_{index}) IS NOT NULL THEN 1 ELSE 0 END AS {columnCheck["COLUMN_NAME"]}";
				}).ToList();
				string cmdText = $"SELECT {string.Join(", ", selectColumns)}";
				conn.Open();
				using(IDataReader reader = conn.ExecuteReader(cmdText, queryParams)) {
					if(reader.Read()) {
						columnChecks.ForEach(column => {
							// The CASE yields integer literals, so GetInt32 matches the result
							// type.
							bool existColumn = reader.GetInt32(reader.GetOrdinal(column["COLUMN_NAME"])) == 1;
							// The flag starts true and is ANDed with each check, so one missing
							// column makes the method return false.
							aliasIsMinimumV5 &= existColumn;
                        });
                    }
                }
            }
			return aliasIsMinimumV5;
        }

		/// <summary>
		/// Uses the same technique as the gescom check, with a single entry for
		/// F_COMPTEA.cbCreation.
		/// </summary>
		public bool runQuery_doCheckIfAliasHasRequiredComptaColumnsAction(SqlConnectionStringBuilder _csBuilderToAliasDB) {
			bool aliasIsMinimumV5 = true;
			using(SqlConnection conn = new SqlConnection(_csBuilderToAliasDB.ConnectionString)) {
				List<Dictionary<string, string>> columnChecks = new List<Dictionary<string, string>>() {
					new Dictionary<string, string>() {
						{ "TABLE_NAME", "F_COMPTEA" },
						{ "COLUMN_NAME", "cbCreation" }
					}
				};
				Dictionary<string, dynamic> queryParams = new Dictionary<string, dynamic>();
				List<string> selectColumns = columnChecks.Select((columnCheck, index) => {
					// A closing bracket in the catalog name is doubled so it stays inside the
					// brackets; a catalog named "a]b" becomes "[a]]b].dbo.F_COMPTEA".
					queryParams.Add($"TABLE_{index}", $"[{_csBuilderToAliasDB.InitialCatalog.Replace("]", "]]")}].dbo.{columnCheck["TABLE_NAME"]}");
					queryParams.Add($"COLUMN_{index}", columnCheck["COLUMN_NAME"]);
					return $"CASE WHEN COL_LENGTH(@TABLE_{index}, @COLUMN_{index}) IS NOT NULL THEN 1 ELSE 0 END AS {columnCheck["COLUMN_NAME"]}";
				}).ToList();
				string cmdText = $"SELECT {string.Join(", ", selectColumns)}";
				conn.Open();
				using(IDataReader reader = conn.ExecuteReader(cmdText, queryParams)) {
					if(reader.Read()) {
						columnChecks.ForEach(column => {
							bool existColumn = reader.GetInt32(reader.GetOrdinal(column["COLUMN_NAME"])) == 1;
							aliasIsMinimumV5 &= existColumn;
                        });
                    }
                }
            }
			// The value stays true only if the single column exists in the target database.
			return aliasIsMinimumV5;
        }
    }
}
