/*
 * Holds the numeric code used for a failed database connection.
 */
namespace cadmin_api.Services.AliasService
{
    public class AliasServiceErrorCodes
    {
        public static int ERR_SQL_UNABLE_TO_CONNECT_DATABASE = 10001;
    }
}
