/*
 * Builds SQL Server connection settings from a user's configuration and proves them by opening and
 * closing a real connection. TestSqlConfigurationAction fills the builder and passes it to
 * CheckConnectionString, which either returns true or throws, so a builder is returned only once
 * the server has accepted it.
 */
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Exceptions;
using cadmin_api.QueryParams;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using System.Data.SqlClient;

namespace cadmin_api.Services.AliasService
{
    public class AliasServiceUtils
    {
        /// <summary>
        /// With the default dbName the test connects to master, so server and credentials can be
        /// checked on their own; passing null or empty uses SQL_Database instead.
        /// </summary>
        public static SqlConnectionStringBuilder TestSqlConfigurationAction(ReqParams_AppSqlConfiguration _sqlConfiguration, string dbName = "master")
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = _sqlConfiguration.SQL_Instance;
            builder.InitialCatalog = !string.IsNullOrEmpty(dbName) ? dbName : _sqlConfiguration.SQL_Database;
            // Any authentication type other than SQL_SERVER_SECURITY falls back to integrated
            // security and ignores the username and password.
            if (_sqlConfiguration.SQL_TypeAuthentification == Enum_TypeAuthentificationSQL.SQL)
            {
                builder.UserID = _sqlConfiguration.SQL_Username;
                builder.Password = _sqlConfiguration.SQL_Password;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }
            CheckConnectionString(builder);
            return builder;
        }


        /// <summary>
        /// Never returns false: a SqlException becomes a CustomInternalException carrying the
        /// original stack trace as text, while other exception types pass through unchanged.
        /// </summary>
        public static bool CheckConnectionString(SqlConnectionStringBuilder _connectionStringBuilder)
        {
            try
            {
                SqlConnection _con = new SqlConnection(_connectionStringBuilder.ConnectionString);
                _con.Open();
                _con.Close();
                return true;
            }
            catch (SqlException e)
            {
                throw new CustomInternalException(CommonErrorCodes.ERR_SQL_UNABLE_TO_CONNECT_DATABASE,
                    "Impossible de se connecter à la base de données. Vérifier la chaine de connexion.", e.StackTrace);
            }
        }
    }
}
