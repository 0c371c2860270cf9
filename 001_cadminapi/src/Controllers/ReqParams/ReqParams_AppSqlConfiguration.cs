/*
 * Holds the SQL Server connection settings: instance, authentication type, user name and password,
 * database, or a full connection string. The alias and installation request bodies inherit it.
 */
using melvatra.Common.Models;

namespace cadmin_api.Controllers.ReqParams
{
    public class ReqParams_AppSqlConfiguration
    {
        public string SQL_Instance { get; set; }
        public Enum_TypeAuthentificationSQL SQL_TypeAuthentification { get; set; }
        public string SQL_Username { get; set; }
        public string SQL_Password { get; set; }
        public string SQL_Database { get; set; }
        public string SQL_ConnectionString { get; set; }
    }
}
