/*
 * Gives SQL Server access to ABS_PLANIFICATION rows through Dapper, each public call opening its
 * own connection from the connection string passed at construction. Reads map rows onto
 * Model_Planification by column name; the list read builds its WHERE clause from optional filters
 * and orders newest first. Creates return the model with its identity ID and DATE_CREATION filled
 * in, and updates stamp DATE_MODIFICATION. The batch delete runs the single delete against one
 * shared command, so all of its deletions commit or roll back together.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Dapper;
using cadmin_api.Exceptions;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using cadmin_api.QueryParams;

namespace cadmin_api.Data.Dao
{
    public class PlanificationDao
    {
        /// <summary>
        /// Opens a new SqlConnection per call; the batch delete is the only path that shares one
        /// connection across several statements.
        /// </summary>
        private readonly string mConnectionString;
        public PlanificationDao(string _connectionString)
        {
            mConnectionString = _connectionString;
        }
        /// <summary>
        /// Returns every planification matching the optional filters, newest DATE_CREATION first,
        /// as a list that is empty when nothing matches. A null _queryParams applies no filter at
        /// all.
        /// </summary>
        public List<Model_Planification> runQuery_doGetPlanifications(QueryParams_Planification _queryParams = null)
        {
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                Dictionary<string, object> queryParams = new Dictionary<string, object>();
                // WHERE 1=1 lets each optional filter be appended as " AND ..." without tracking
                // whether it is the first condition. Filter values go through named parameters in
                // queryParams, not into the SQL text.
                string query = @"
                    SELECT [ID]
                          ,[NOM_PLANIFICATION]
                          ,[PERIODICITE_PLANIFICATION]
                          ,[EXEC_NOW]
                          ,[IS_SINGLE_INSTANCE]
                          ,[DATE_CREATION]
                          ,[DATE_MODIFICATION]
                          ,[DATE_SUPPRESSION]
                          ,[DATE_EXECUTION]
                          ,[DATE_DEBUT]
                          ,[DATE_FIN]
                          ,[CRON_EXPRESSION]
                          ,[UNIX_CRON_EXPRESSION]
                          ,[LAST_EXECUTION_PLANIFICATION_JOB]
                          ,[LAST_STATUS_PLANIFICATION_JOB]
                          ,[LAST_RESULT_PLANIFICATION_JOB]
                          ,[DATE_NEXT_EXECUTION]
                          ,[PLANIFICATION_DATAS]
                          ,[APP_ID]
                          ,[TYPE_JOB_ID]
                          ,[LAST_PLANIFICATION_JOB_ID]
                    FROM [ABS_PLANIFICATION]
                    WHERE 1=1";

                if (_queryParams != null)
                {
                    // After the cast to int, a value of 0 means no application filter.
                    if ((int)_queryParams.APP_ID != 0)
                    {
                        query += @" AND [APP_ID] = @APP_ID";
                        queryParams.Add("APP_ID", _queryParams.APP_ID);
                    }

                    // A value of 0 likewise leaves the job type unfiltered.
                    if (_queryParams.TYPE_JOB_ID != 0)
                    {
                        query += @" AND [TYPE_JOB_ID] = @TYPE_JOB_ID";
                        queryParams.Add("TYPE_JOB_ID", _queryParams.TYPE_JOB_ID);
                    }

                    if (_queryParams.ONLY_PENDING_PLANIFICATIONS)
                    {
                        // Keeps rows with PERIODICITE_PLANIFICATION 1 whose DATE_EXECUTION is now
                        // or later, and rows with PERIODICITE_PLANIFICATION 2 whose DATE_DEBUT and
                        // DATE_FIN are both now or later. At 10:00, a value-2 row starting 09:00
                        // and ending 18:00 is excluded because its start has passed. Other
                        // PERIODICITE_PLANIFICATION values and NULL dates never match.
                        query += @" AND (([PERIODICITE_PLANIFICATION] = 1 AND [DATE_EXECUTION] >= @DATE_NOW) OR ([PERIODICITE_PLANIFICATION] = 2 AND [DATE_DEBUT] >= @DATE_NOW AND [DATE_FIN] >= @DATE_NOW))";
                        // Captured once, so every condition in the query compares against the same
                        // instant of this process's local clock.
                        queryParams.Add("DATE_NOW", DateTime.Now);
                    }
                }

                query += @" ORDER BY [DATE_CREATION] DESC";
                connection.Open();
                // Dapper maps columns to Model_Planification properties by name; AsList hands back
                // the buffered results as a List.
                return connection.Query<Model_Planification>(query, queryParams).AsList();
            }
        }

        /// <summary>
        /// Fetches one planification by ID only if it also belongs to _appId. QuerySingle throws
        /// when no row matches, including an ID owned by another application, and when more than
        /// one row matches.
        /// </summary>
        public Model_Planification runQuery_doGetPlanificationOfApp(NORSATEC_APPLICATION_ID _appId, int _ID)
        {
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                connection.Open();
                return connection.QuerySingle<Model_Planification>(@"
                    SELECT [ID]
                          ,[NOM_PLANIFICATION]
                          ,[PERIODICITE_PLANIFICATION]
                          ,[EXEC_NOW]
                          ,[IS_SINGLE_INSTANCE]
                          ,[DATE_CREATION]
                          ,[DATE_MODIFICATION]
                          ,[DATE_SUPPRESSION]
                          ,[DATE_EXECUTION]
                          ,[DATE_DEBUT]
                          ,[DATE_FIN]
                          ,[CRON_EXPRESSION]
                          ,[UNIX_CRON_EXPRESSION]
                          ,[LAST_EXECUTION_PLANIFICATION_JOB]
                          ,[LAST_STATUS_PLANIFICATION_JOB]
                          ,[LAST_RESULT_PLANIFICATION_JOB]
                          ,[DATE_NEXT_EXECUTION]
                          ,[PLANIFICATION_DATAS]
                          ,[APP_ID]
                          ,[TYPE_JOB_ID]
                          ,[LAST_PLANIFICATION_JOB_ID]
                    FROM [ABS_PLANIFICATION]
                    WHERE [APP_ID] = @APP_ID AND [ID] = @ID", new { APP_ID = _appId, ID = _ID });
            }
        }
        /// <summary>
        /// Inserts the planification with every column except ID, DATE_MODIFICATION and
        /// DATE_SUPPRESSION, and returns the same model with DATE_CREATION set to now and ID set to
        /// the new identity value.
        /// </summary>
        public Model_Planification runQuery_doCreatePlanification(Model_Planification _planification)
        {
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                connection.Open();
                _planification.DATE_CREATION = DateTime.Now;
                // SCOPE_IDENTITY() returns the identity generated by this INSERT in the same batch
                // and scope, so rows inserted by triggers into other tables do not affect it; the
                // CAST to INT lets QuerySingle<int> read it.
                _planification.ID = connection.QuerySingle<int>(@"
                    INSERT INTO [ABS_PLANIFICATION] (
                         [NOM_PLANIFICATION]
                        ,[PERIODICITE_PLANIFICATION]
                        ,[EXEC_NOW]
                        ,[IS_SINGLE_INSTANCE]
                        ,[DATE_CREATION]
                        ,[DATE_EXECUTION]
                        ,[DATE_DEBUT]
                        ,[DATE_FIN]
                        ,[CRON_EXPRESSION]
                        ,[UNIX_CRON_EXPRESSION]
                        ,[LAST_EXECUTION_PLANIFICATION_JOB]
                        ,[LAST_STATUS_PLANIFICATION_JOB]
                        ,[LAST_RESULT_PLANIFICATION_JOB]
                        ,[DATE_NEXT_EXECUTION]
                        ,[PLANIFICATION_DATAS]
                        ,[APP_ID]
                        ,[TYPE_JOB_ID]
                        ,[LAST_PLANIFICATION_JOB_ID]
                    ) VALUES (
                        @NOM_PLANIFICATION, 
                        @PERIODICITE_PLANIFICATION, 
                        @EXEC_NOW,
                        @IS_SINGLE_INSTANCE,
                        @DATE_CREATION,
                        @DATE_EXECUTION,
                        @DATE_DEBUT,
                        @DATE_FIN,
                        @CRON_EXPRESSION,
                        @UNIX_CRON_EXPRESSION,
                        @LAST_EXECUTION_PLANIFICATION_JOB,
                        @LAST_STATUS_PLANIFICATION_JOB,
                        @LAST_RESULT_PLANIFICATION_JOB,
                        @DATE_NEXT_EXECUTION,
                        @PLANIFICATION_DATAS,
                        @APP_ID,
                        @TYPE_JOB_ID,
                        @LAST_PLANIFICATION_JOB_ID
                    );
                    SELECT CAST(SCOPE_IDENTITY() as INT)", new
                {
                    _planification.NOM_PLANIFICATION,
                    _planification.PERIODICITE_PLANIFICATION,
                    _planification.EXEC_NOW,
                    _planification.IS_SINGLE_INSTANCE,
                    _planification.DATE_CREATION,
                    _planification.DATE_EXECUTION,
                    _planification.DATE_DEBUT,
                    _planification.DATE_FIN,
                    _planification.CRON_EXPRESSION,
                    _planification.UNIX_CRON_EXPRESSION,
                    _planification.LAST_EXECUTION_PLANIFICATION_JOB,
                    _planification.LAST_STATUS_PLANIFICATION_JOB,
                    _planification.LAST_RESULT_PLANIFICATION_JOB,
                    _planification.DATE_NEXT_EXECUTION,
                    PLANIFICATION_DATAS = _planification.PLANIFICATION_DATAS,
                    _planification.APP_ID,
                    _planification.TYPE_JOB_ID,
                    _planification.LAST_PLANIFICATION_JOB_ID
                });
            }

            return _planification;
        }
        /// <summary>
        /// Writes back the mutable fields of the row whose ID matches, including the last job run
        /// details and the next execution date, and returns the model with DATE_MODIFICATION set.
        /// PERIODICITE_PLANIFICATION, EXEC_NOW, CRON_EXPRESSION, UNIX_CRON_EXPRESSION,
        /// PLANIFICATION_DATAS, APP_ID and TYPE_JOB_ID keep their stored values. An unmatched ID
        /// updates nothing without error.
        /// </summary>
        public Model_Planification runQuery_doUpdatePlanification(Model_Planification _planification)
        {
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                _planification.DATE_MODIFICATION = DateTime.Now;
                connection.Open();
                connection.Execute(@"
                    UPDATE [ABS_PLANIFICATION] SET 
                        [NOM_PLANIFICATION] = @NOM_PLANIFICATION, 
                        [IS_SINGLE_INSTANCE] = @IS_SINGLE_INSTANCE, 
                        [DATE_MODIFICATION] = @DATE_MODIFICATION,
                        [DATE_EXECUTION] = @DATE_EXECUTION,
                        [DATE_DEBUT] = @DATE_DEBUT,
                        [DATE_FIN] = @DATE_FIN,
                        [LAST_EXECUTION_PLANIFICATION_JOB] = @LAST_EXECUTION_PLANIFICATION_JOB,
                        [LAST_STATUS_PLANIFICATION_JOB] = @LAST_STATUS_PLANIFICATION_JOB,
                        [LAST_RESULT_PLANIFICATION_JOB] = @LAST_RESULT_PLANIFICATION_JOB,
                        [LAST_PLANIFICATION_JOB_ID] = @LAST_PLANIFICATION_JOB_ID,
                        [DATE_NEXT_EXECUTION] = @DATE_NEXT_EXECUTION
                    WHERE [ID] = @ID", new
                {
                    _planification.ID,
                    _planification.NOM_PLANIFICATION,
                    _planification.IS_SINGLE_INSTANCE,
                    _planification.DATE_MODIFICATION,
                    _planification.DATE_EXECUTION,
                    _planification.DATE_DEBUT,
                    _planification.DATE_FIN,
                    _planification.LAST_EXECUTION_PLANIFICATION_JOB,
                    _planification.LAST_STATUS_PLANIFICATION_JOB,
                    _planification.LAST_RESULT_PLANIFICATION_JOB,
                    _planification.LAST_PLANIFICATION_JOB_ID,
                    _planification.DATE_NEXT_EXECUTION
                });
            }

            return _planification;
        }

        /// <summary>
        /// Deletes each job in list order in one transaction, committed at the end. The first
        /// exception stops the loop, rolls back the transaction and is rethrown as a
        /// CustomInternalException carrying the SQL execution error code and the original message
        /// and stack trace.
        /// </summary>
        public void runQuery_doDeletePlanifications(List<Model_Planification> _planifications)
        {
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                connection.Open();
                // The command only carries the connection and transaction into each
                // runQuery_doDeletePlanification call; its own CommandText is never set or
                // executed.
                SqlCommand command = connection.CreateCommand();
                // Every delete in the loop must run under this transaction, since SqlClient
                // refuses to execute a command on a connection with a pending local transaction
                // unless the command is enlisted in it.
                SqlTransaction transaction = connection.BeginTransaction("CadminTransaction");
                command.Connection = connection;
                command.Transaction = transaction;

                try
                {

                    // An empty list commits an empty transaction and deletes nothing.
                    _planifications.ForEach(planification => runQuery_doDeletePlanification(planification, command));
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    // Rolled back before wrapping, so none of the deletes already run in this
                    // batch remain.
                    transaction.Rollback();
                    throw new CustomInternalException(CommonErrorCodes.ERR_SQL_EXECUTION_EXCEPTION, e.Message, e.StackTrace);
                }
            }
        }
        /// <summary>
        /// Deletes the row with the job's ID, within the command's transaction when one is given.
        /// No matching row is not an error.
        /// </summary>
        public void runQuery_doDeletePlanification(Model_Planification _planification, SqlCommand command = null)
        {
            // With a command, the delete reuses its open connection and passes command.Transaction
            // to Dapper, so it joins the caller's batch and is neither committed nor closed here.
            if (command != null)
            {
                command.Connection.Execute(@"DELETE FROM [ABS_PLANIFICATION] WHERE [ID] = @ID", new { _planification.ID }, command.Transaction);
                return;
            }
            // Without a command, the delete uses its own connection and takes effect on its own.
            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                connection.Open();
                connection.Execute(@"DELETE FROM [ABS_PLANIFICATION] WHERE [ID] = @ID", new { _planification.ID });
            }
        }
    }
}
