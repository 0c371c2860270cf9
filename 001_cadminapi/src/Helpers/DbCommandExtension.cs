/*
 * Runs a database command block and turns any failure into a CustomInternalException with
 * ERR_SQL_EXECUTION, reporting it with the command's SQL and parameters before rethrowing. The
 * command itself is used only for that report.
 */
using melvatra.Common.Exceptions;
using System;
using System.Data.Common;
using System.Data.SqlClient;

namespace cadmin_api.Helpers
{
    public static class DbCommandExtension
    {
        public static void SafetyExecute(this DbCommand _sqlCommand, DbCommandExecutionBlock _sqlCommandExecutionBlock)
        {
            try
            {
                _sqlCommandExecutionBlock();
            }
            catch (Exception e)
            {

                CustomInternalException _Exception = new CustomInternalException(CustomInternalException.ERR_SQL_EXECUTION, e.Message, e.StackTrace);
                ExceptionHelper.CatchSqlException(_Exception, _sqlCommand);
                throw _Exception;
            }

        }
    }
}
