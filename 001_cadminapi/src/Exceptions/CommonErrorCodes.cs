/*
 * Holds the API's numeric error codes as public static int fields, numbered one after another from
 * 20001 to 20015. Each one names a failure in connection, installation, licensing, tokens,
 * parameters, scheduling or SQL execution.
 */
namespace cadmin_api.Exceptions
{
    public class CommonErrorCodes
    {
        public CommonErrorCodes()
        {
        }

        /// <summary>
        /// These are static fields rather than const, so they can be reassigned at runtime and
        /// cannot serve as switch case labels.
        /// </summary>
        public static int ERR_SQL_UNABLE_TO_CONNECT_DATABASE = 20001;

        public static int ERR_EMBEDDED_FILE_NOT_FOUND = 20002;

        public static int ERR_DB_CONNECTION_STRING_NOT_SET = 20003;

        public static int ERR_INSTALLATION_DIR_FORBIDDEN = 20004;

        public static int ERR_APP_ALREADY_EXISTS = 20005;

        public static int ERR_INSTALLATION_CADMIN = 20006;

        public static int ERR_INSTALLATION_LICENCE_APP = 20007;

        public static int ERR_CONFIGURATION_ALIAS = 20008;

        public static int ERR_NO_LICENCE_INSTALLED = 20009;

        public static int ERR_APP_TOKEN_INVALID = 20010;

        public static int ERR_APP_LICENCE_LIMIT_CONNEXIONS_REACHED = 20011;

        public static int ERR_PARAMS_UPDATE_ACTION_NOT_PERMITTED = 20012;

        public static int ERR_PLANIFICATION_JOB_EXECUTION = 20013;

        public static int ERR_SQL_EXECUTION_EXCEPTION = 20014;

        public static int ERR_APP_LICENCE_EXPIRED = 20015;



    }
}
