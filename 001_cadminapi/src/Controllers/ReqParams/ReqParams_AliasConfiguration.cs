/*
 * Extends the SQL settings with an alias id, a database name and a delete-confirmation flag that
 * defaults to false.
 */
using melvatra.Common.Models;

namespace cadmin_api.Controllers.ReqParams
{
    public class ReqParams_AliasConfiguration : ReqParams_AppSqlConfiguration
    {
        public string ALIAS_ID { get; set; }
        public string NOM_BASE { get; set; }
        public bool ConfirmDeleteDatas { get; set; } = false;
    }
}
