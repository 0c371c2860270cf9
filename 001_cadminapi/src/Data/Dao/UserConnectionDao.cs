/*
 * Builds a list of user sessions from the users and token tables, with one entry per user and
 * application taken from that pair's most recent token row. The single method opens its own
 * connection and runs one raw SQL query through SqlCommand and a SqlDataReader. It then maps each
 * row field by field through the DaoUtils helpers. Whether a session is active is decided on the
 * C# side by comparing the token's expiration with the current local time.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using cadmin_api.Models;
using melvatra.Common.Models;
using melvatra.Utils;
using Dapper;

namespace cadmin_api.Data.Dao
{
    public class UserConnectionDao
    {
        /// <summary>
        /// Set once by the constructor; each call opens and disposes its own connection with it.
        /// </summary>
        private readonly string mConnectionString;





        public UserConnectionDao(string _connectionString)
        {
            mConnectionString = _connectionString;
        }







        public List<Model_UserSession> doGetUsersSessionsAction_UserConnection()
        {
            // The list starts empty and is returned as is when the query yields no rows, so
            // callers get an empty list rather than null.
            List<Model_UserSession> returnedDatas = new List<Model_UserSession>();

            using (SqlConnection connection = new SqlConnection(mConnectionString))
            {
                connection.Open();

                using (SqlCommand command = connection.CreateCommand())
                {
                    // Rows are numbered per user and application by creation date, and only the row
                    // whose number is the partition's highest is kept, giving the latest token row
                    // per user and application; rows with APP_ID 0 are excluded. Users without any
                    // token are dropped by the inner join.
                    command.CommandText =
                        @"SELECT [Id],[FirstName],[LastName],[UserName],[APP_ID],[DATE_CREATION],[DATE_EXPIRATION] FROM (
	                                            SELECT 
		                                            A.*, 
		                                            MAX(A.Row) OVER(PARTITION BY A.[Id],A.[FirstName],A.[LastName],A.[UserName],A.[APP_ID]) AS LastRow
	                                            FROM (
		                                            SELECT U.[Id],U.[FirstName],U.[LastName],U.[UserName],
		                                            T.[APP_ID], T.[DATE_CREATION], T.[DATE_EXPIRATION],
		                                            ROW_NUMBER() OVER(PARTITION BY U.[Id],U.[FirstName],U.[LastName],T.[APP_ID] ORDER BY T.[DATE_CREATION] ASC) AS Row  
		                                            FROM [ABS_USERS] U
		                                            INNER JOIN [ABS_USERS_TOKEN] T ON T.[USER_ID] = U.[Id]
		                                            --WHERE CONVERT(DATETIME, T.[DATE_EXPIRATION]) > CONVERT(datetime, GETDATE())
	                                            ) A
                                            ) B
                                            WHERE [Row] = [LastRow] AND APP_ID <> 0
                                            ORDER BY [FirstName],[LastName]";
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // The current time is taken once before the loop, so every row is judged
                        // against the same instant.
                        DateTime now = DateTime.Now;
                        while (reader.Read())
                        {
                            Model_UserSession session = new Model_UserSession();

                            session.UserId = DaoUtils.getSafeString(reader, "Id");
                            session.FirstName = DaoUtils.getSafeString(reader, "FirstName");
                            session.LastName = DaoUtils.getSafeString(reader, "LastName");
                            session.UserName = DaoUtils.getSafeString(reader, "UserName");
                            // The integer is cast to the enum without a range check, so an APP_ID
                            // value outside the enum's named members still produces a session.
                            session.APP_ID = (NORSATEC_APPLICATION_ID)DaoUtils.getSafeInt(reader, "APP_ID");
                            // Both dates are unwrapped with .Value, so the mapping relies on each
                            // token row having a creation date and an expiration date.
                            session.DATE_CONNEXION = DaoUtils.getSafeDateTime(reader, "DATE_CREATION").Value;
                            session.DATE_EXPIRATION = DaoUtils.getSafeDateTime(reader, "DATE_EXPIRATION").Value;
                            // A session is active until its expiration has passed, with the
                            // boundary inclusive: for an expiration of 10:00, a call at 10:00
                            // gives true and a call at 10:01 gives false.
                            session.SESSION_STATUS = (now <= session.DATE_EXPIRATION);

                            returnedDatas.Add(session);
                        }
                    }
                }
            }

            return returnedDatas;
        }
    }
}
