/*
 * Contract for settings: startup info, the logo path and upload, and saving company, security,
 * email and trace parameters. Every save returns the updated Model_Params except security, which
 * is asynchronous and returns nothing. It also tests the SMTP configuration and saves the admin
 * email and company name.
 */
using cadmin_api.Controllers.ReqParams;
using cadmin_api.StartupInfos;
using melvatra.Common.Models;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;

namespace cadmin_api.Services.ParamsService
{
    public interface IParamsService
    {
        Task<StartupInfos_Params> doGetStartupInfosAction_Params();

        string doGetLogoSocietePathAction_Params();
        Model_Params doSaveLogoSocieteAction_Params(IFormFile _logoFile);
        Model_Params doSaveParamsSocieteAction_Params(ReqParams_ParamsSociete _reqParams);
        Task doSaveParamsSecurityAction_Params(ReqParams_ParamsSecurity _reqParams);
        Model_Params doSaveParamsEmailAction_Params(ReqParams_ParamsEmail _reqParams);
        Model_Params doSaveParamsEdiTraceAction_Params(ReqParams_ParamsEditrace _reqParams);
        
        Task doTestSMTPConfigAction_Params();
        Task doSaveAdminEmailAction_Params(string _email);
        void doSaveCompanyNameAction_Params(string _companyName);
    }
}
