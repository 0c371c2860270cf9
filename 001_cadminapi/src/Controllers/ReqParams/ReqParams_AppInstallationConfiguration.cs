/*
 * Extends the SQL settings with a company name, an installation directory and an uploaded
 * installation file bound as IFormFile.
 */
using Microsoft.AspNetCore.Http;

namespace cadmin_api.Controllers.ReqParams
{
    public class ReqParams_AppInstallationConfiguration : ReqParams_AppSqlConfiguration
    {
        public string NOM_SOCIETE { get; set; }

        public string INSTALLATION_DIR { get; set; }

        public IFormFile INSTALLATION_FILE { get; set; }
    }
}
