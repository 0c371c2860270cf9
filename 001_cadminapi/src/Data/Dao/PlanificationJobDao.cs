/*
 * Reads and writes rows of the ABS_PLANIFICATION_JOB table through Dapper, mapping them to and
 * from Model_PlanificationJob. Each method opens its own SqlConnection from the connection string
 * given to the constructor and disposes it before returning, so calls share no connection or
 * transaction. Reads come in three shapes: an optionally filtered list, every job of one
 * application, and a single job picked by application and ID. Create and update first stamp a
 * timestamp on the passed object, then write it and return that same instance.
 */
using melvatra.Common.Models;
using cadmin_api.QueryParams;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

using Dapper;
using System.Data.SqlClient;
using System;

namespace cadmin_api.Data.Dao
{
    public class PlanificationJobDao
    {
        /// <summary>
        /// Set once by the constructor and used to open a fresh connection in every method; it is
        /// the only state an instance holds.
        /// </summary>
        private readonly string mConnectionString;





        public PlanificationJobDao(string _connectionString)
        {
            mConnectionString = _connectionString;
        }




        // ==================================================================
        // SQL REQUETES
        // ==================================================================
        public List<Model_PlanificationJob> runQuery_doGetPlanificationJobs(QueryParams_PlanificationJob _queryParams = null)
        {
            using (SqlConnection db = new SqlConnection(mConnectionString))
            {
                var queryParams = new Dictionary<string, object>();
                // The query starts with WHERE 1=1 so each optional filter can be appended as " AND
                // ..." without checking whether it is the first condition. With null query params
                // no filter is added and every row of the table is returned.
                string query_operation =
                    @"SELECT [ID]
                          ,[NOM_JOB]
                          ,[DATE_DEBUT_JOB]
                          ,[DATE_FIN_JOB]
                          ,[DATE_TRIGGER]
                          ,[DATE_CREATION]
                          ,[DATE_MODIFICATION]
                          ,[DATE_SUPPRESSION]
                          ,[STATUS_JOB]
                          ,[RESULT_JOB]
                          ,[JOB_PARAMS_DATAS]
                          ,[PLANIFICATION_ID]
                          ,[APP_ID]
                          ,[TYPE_JOB_ID]
                    FROM [ABS_PLANIFICATION_JOB]
                    WHERE 1=1";


                
                if (_queryParams != null)
                {
                    // Zero means "no filter" for each of the three fields, so a caller cannot
                    // select rows whose stored value is 0. Example: STATUS_JOB 2, APP_ID 0 and
                    // TYPE_JOB_ID 5 give "WHERE 1=1 AND [STATUS_JOB] = @STATUS_JOB AND
                    // [TYPE_JOB_ID] = @TYPE_JOB_ID", with two entries in queryParams.
                    if (_queryParams.STATUS_JOB != 0)
                    {
                        query_operation += " AND [STATUS_JOB] = @STATUS_JOB";
                        // The value goes into the parameter dictionary under the same name as its
                        // @ placeholder, not into the SQL text, and Dapper binds it by that name.
                        queryParams.Add("STATUS_JOB", _queryParams.STATUS_JOB);
                    }
                    if (_queryParams.APP_ID != 0)
                    {
                        query_operation += " AND [APP_ID] = @APP_ID";
                        queryParams.Add("APP_ID", _queryParams.APP_ID);
                    }
                    if (_queryParams.TYPE_JOB_ID != 0)
                    {
                        query_operation += " AND [TYPE_JOB_ID] = @TYPE_JOB_ID";
                        queryParams.Add("TYPE_JOB_ID", _queryParams.TYPE_JOB_ID);
                    }
                }

                db.Open();
                var results = db.Query<Model_PlanificationJob>(query_operation, queryParams);
                // AsList turns Dapper's result into a List; when no rows match it is empty, not
                // null.
                return results.AsList<Model_PlanificationJob>();
            }
        }


        public List<Model_PlanificationJob> runQuery_doGetPlanificationJobsOfApp(NORSATEC_APPLICATION_ID _appId)
        {
            using (SqlConnection db = new SqlConnection(mConnectionString))
            {
                db.Open();
                // Dapper sends the enum argument as its underlying integer, which is then compared
                // with the APP_ID column.
                var results = db.Query<Model_PlanificationJob>(
                    @"
                    SELECT [ID]
                          ,[NOM_JOB]
                          ,[DATE_DEBUT_JOB]
                          ,[DATE_FIN_JOB]
                          ,[DATE_TRIGGER]
                          ,[DATE_CREATION]
                          ,[DATE_MODIFICATION]
                          ,[DATE_SUPPRESSION]
                          ,[STATUS_JOB]
                          ,[RESULT_JOB]
                          ,[JOB_PARAMS_DATAS]
                          ,[PLANIFICATION_ID]
                          ,[APP_ID]
                          ,[TYPE_JOB_ID]
                    FROM [ABS_PLANIFICATION_JOB]
                    WHERE [APP_ID] = @APP_ID"
                    , new { APP_ID = _appId}
                );

                return results.AsList<Model_PlanificationJob>();
            }
        }


        public Model_PlanificationJob runQuery_doGetPlanificationJobOfApp(NORSATEC_APPLICATION_ID _appId, int _ID)
        {
            using (SqlConnection db = new SqlConnection(mConnectionString))
            {
                db.Open();
                // QuerySingle throws when the application and ID match no row or more than one
                // row, so an unknown job surfaces as an exception, not as null.
                return db.QuerySingle<Model_PlanificationJob>(
                    @"
                    SELECT [ID]
                          ,[NOM_JOB]
                          ,[DATE_DEBUT_JOB]
                          ,[DATE_FIN_JOB]
                          ,[DATE_TRIGGER]
                          ,[DATE_CREATION]
                          ,[DATE_MODIFICATION]
                          ,[DATE_SUPPRESSION]
                          ,[STATUS_JOB]
                          ,[RESULT_JOB]
                          ,[JOB_PARAMS_DATAS]
                          ,[PLANIFICATION_ID]
                          ,[APP_ID]
                          ,[TYPE_JOB_ID]
                    FROM [ABS_PLANIFICATION_JOB]
                    WHERE [APP_ID] = @APP_ID AND [ID] = @ID"
                    , new { APP_ID = _appId, ID = _ID }
                );
            }
        }










        // **********************************
        // CREATE
        // **********************************
        public Model_PlanificationJob runQuery_doCreatePlanificationJob(Model_PlanificationJob _planificationJob)
        {
            using (SqlConnection db = new SqlConnection(mConnectionString))
            {
                db.Open();

                // INSERTION
                _planificationJob.DATE_CREATION = DateTime.Now;
                // DATE_CREATION was set on the caller's object just above, so the inserted
                // timestamp and the returned one are the same. The INSERT and SELECT
                // SCOPE_IDENTITY run as one batch on this connection, which yields the identity
                // generated by this insert; it is cast to INT and stored in ID. DATE_MODIFICATION
                // and DATE_SUPPRESSION are not among the inserted columns.
                _planificationJob.ID = db.QuerySingle<int>(
                    @"
                    INSERT INTO [ABS_PLANIFICATION_JOB] (
                       [NOM_JOB]
                      ,[DATE_DEBUT_JOB]
                      ,[DATE_FIN_JOB]
                      ,[DATE_TRIGGER]
                      ,[DATE_CREATION]
                      ,[STATUS_JOB]
                      ,[RESULT_JOB]
                      ,[JOB_PARAMS_DATAS]
                      ,[PLANIFICATION_ID]
                      ,[APP_ID]
                      ,[TYPE_JOB_ID]
                    )
                    VALUES (
                        @NOM_JOB, 
                        @DATE_DEBUT_JOB, 
                        @DATE_FIN_JOB,
                        @DATE_TRIGGER,
                        @DATE_CREATION,
                        @STATUS_JOB,
                        @RESULT_JOB,
                        @JOB_PARAMS_DATAS,
                        @PLANIFICATION_ID,
                        @APP_ID,
                        @TYPE_JOB_ID
                    );
                    SELECT CAST(SCOPE_IDENTITY() as INT)"
                    , new
                    {
                        _planificationJob.NOM_JOB,
                        _planificationJob.DATE_DEBUT_JOB,
                        _planificationJob.DATE_FIN_JOB,
                        _planificationJob.DATE_TRIGGER,
                        _planificationJob.DATE_CREATION,
                        _planificationJob.STATUS_JOB,
                        _planificationJob.RESULT_JOB,
                        JOB_PARAMS_DATAS = _planificationJob.JOB_PARAMS_DATAS,
                        _planificationJob.PLANIFICATION_ID,
                        _planificationJob.APP_ID,
                        _planificationJob.TYPE_JOB_ID
                    }
                );
            }
            // The same instance that was passed in is returned, now holding its new ID and
            // creation date.
            return _planificationJob;
        }











        // ********************************
        // UPDATE
        // ********************************
        public Model_PlanificationJob runQuery_doUpdatePlanificationJob(Model_PlanificationJob _planificationJob)
        {
            using (SqlConnection db = new SqlConnection(mConnectionString))
            {
                // The modification time is stamped on the passed object before the UPDATE runs, so
                // the returned instance matches what was written.
                _planificationJob.DATE_MODIFICATION = DateTime.Now;

                // UPDATE
                db.Open();
                // Only the dates, status, result and JOB_PARAMS_DATAS are written. NOM_JOB,
                // PLANIFICATION_ID, APP_ID, TYPE_JOB_ID and DATE_CREATION keep their stored values
                // whatever the object holds. The affected-row count from Execute is ignored, so an
                // ID that matches no row raises no error.
                db.Execute(
                    @"
                    UPDATE [ABS_PLANIFICATION_JOB] SET 
                        [DATE_MODIFICATION] = @DATE_MODIFICATION,
                        [DATE_DEBUT_JOB] = @DATE_DEBUT_JOB,
                        [DATE_FIN_JOB] = @DATE_FIN_JOB,
                        [DATE_TRIGGER] = @DATE_TRIGGER,
                        [STATUS_JOB] = @STATUS_JOB,
                        [RESULT_JOB] = @RESULT_JOB,
                        [JOB_PARAMS_DATAS] = @JOB_PARAMS_DATAS
                    WHERE [ID] = @ID",
                    new
                    {
                        _planificationJob.ID,
                        _planificationJob.DATE_MODIFICATION,
                        _planificationJob.DATE_DEBUT_JOB,
                        _planificationJob.DATE_FIN_JOB,
                        _planificationJob.DATE_TRIGGER,
                        _planificationJob.STATUS_JOB,
                        _planificationJob.RESULT_JOB,
                        JOB_PARAMS_DATAS = _planificationJob.JOB_PARAMS_DATAS
                    });
            }
            return _planificationJob;
        }











        // ***************************************************
        // DELETE
        // ***************************************************
        public void runQuery_doDeletePlanificationJob(Model_PlanificationJob _planificationJob)
        {
            using (SqlConnection db = new SqlConnection(mConnectionString))
            {
                db.Open();
                // Only the ID of the passed model is read; an ID with no matching row deletes
                // nothing and raises no error.
                string query_doDelete = "DELETE FROM [ABS_PLANIFICATION_JOB] WHERE [ID] = @ID";

                db.Execute(
                    query_doDelete,
                    new
                    {
                        _planificationJob.ID
                    }
                );
            }
        }
    }
}
