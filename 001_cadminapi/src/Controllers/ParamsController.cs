/*
 * Exposes company and application settings under api/Params. These cover startup info, reading and
 * uploading the company logo, the company, security, email and Editrace settings, an SMTP test,
 * the admin email and the company name. Most actions simply forward to IParamsService. Two kinds
 * do work themselves: the logo read turns a file path from the service into a data URI, and the
 * security and email saves decrypt RSA-encrypted fields with IcclRSAHelper so the service receives
 * plaintext. Error mapping differs from the other controllers here: a CustomInternalException
 * becomes 500 rather than 400. Other exceptions become 501 with code -1, and the upload also maps
 * Kestrel's BadHttpRequestException to 400.
 */
using cadmin_api.Exceptions;
using cadmin_api.Filters;
using cadmin_api.Services.ParamsService;
using cadmin_api.StartupInfos;
using melvatra.Common.Exceptions;
using melvatra.Common.Models;
using melvatra.Common.Utils.RSAHelper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace cadmin_api.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ParamsController : ControllerBase
    {
        /// <summary>
        /// The settings service used by every action; the logo read takes only a file path from it.
        /// </summary>
        private readonly IParamsService mParamsService;
        /// <summary>
        /// Decrypts the password fields that arrive encrypted; only the security and email saves
        /// use it.
        /// </summary>
        private readonly IcclRSAHelper mRSAHelper;

        public ParamsController(IParamsService _paramsService, IcclRSAHelper _rsaHelper)
        {
            mParamsService = _paramsService;
            mRSAHelper = _rsaHelper;
        }

        /// <summary>
        /// Here a CustomInternalException yields 500, not the 400 used by the Editrace and Licence
        /// controllers, so the same service-level error reaches clients with a different status
        /// depending on the controller.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpGet("doGetStartupInfosAction_Params")]
        public async Task<StartupInfos_Params> doGetStartupInfosAction_Params()
        {
            try
            {
                return await mParamsService.doGetStartupInfosAction_Params();
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (System.Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }

        [CAdminAuthorize("Admin")]
        [HttpGet("doGetLogoSocieteAction_Params")]
        public string doGetLogoSocieteAction_Params()
        {
            try
            {
                // The service supplies only the path; the reading and encoding happen in this
                // controller.
                string logoFilePath = mParamsService.doGetLogoSocietePathAction_Params();

                // A missing file returns null instead of throwing, and ASP.NET Core's default
                // output formatters send a null result as 204 No Content.
                if (!System.IO.File.Exists(logoFilePath))
                    return null;

                // Path.GetExtension returns an empty string for a file without an extension, which
                // yields null like a missing file.
                string logoExtension = Path.GetExtension(logoFilePath);

                if (string.IsNullOrEmpty(logoExtension))
                    return null;

                // The leading dot is dropped and the rest becomes the image subtype. For example,
                // "societe.png" gives ".png", then "png", then the prefix
                // "data:image/png;base64,". The extension is not checked against any list, so its
                // spelling and case go into the URI as they are on disk.
                logoExtension = logoExtension.Substring(1);
                string dataUriPrefix = $"data:image/{logoExtension};base64,";

                // The whole file is loaded into memory and then Base64 encoded, which grows it by
                // a third. Every 3 bytes become 4 characters, so a 300,000-byte logo becomes
                // 400,000 characters plus the prefix.
                byte[] logoBytes = System.IO.File.ReadAllBytes(logoFilePath);

                return string.Format("{0}{1}", dataUriPrefix, System.Convert.ToBase64String(logoBytes));
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (System.Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }

        /// <summary>
        /// Caps the request body at 10,000,000 bytes. A larger body makes Kestrel throw
        /// BadHttpRequestException while the form is read, and the first catch below handles it.
        /// </summary>
        [RequestSizeLimit(10000000)]
        [CAdminAuthorize("Admin")]
        [HttpPost("doSaveLogoSocieteAction_Params")]
        public async Task<Model_Params> doSaveLogoSocieteAction_Params()
        {
            try
            {
                // Only the first uploaded file is passed on. A request without any file fails at
                // Files[0] and reaches the general catch as 501.
                var formCollection = await Request.ReadFormAsync();
                IFormFile uploadLogoFile = formCollection.Files[0];

                return mParamsService.doSaveLogoSocieteAction_Params(uploadLogoFile);
            }
            catch (Microsoft.AspNetCore.Server.Kestrel.Core.BadHttpRequestException _exception)
            {
                // An oversize body is reported as 400 with code -1, using the exception message as
                // both description and reason phrase. This catch sits before the general one, as
                // C# requires for a more derived type, so size errors do not come out as 501.
                throw new CustomApiException(
                    HttpStatusCode.BadRequest,
                    -1,
                    _exception.Message,
                    _exception.Message,
                    _exception.StackTrace);
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (System.Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }

        /// <summary>
        /// The whole ReqParams_ParamsSociete body goes to the service, and the Model_Params it
        /// returns is sent back.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doSaveParamsSocieteAction_Params")]
        public Model_Params doSaveParamsSocieteAction_Params([FromBody] Controllers.ReqParams.ReqParams_ParamsSociete _reqParams)
        {
            try
            {
                return mParamsService.doSaveParamsSocieteAction_Params(_reqParams);
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }

        [CAdminAuthorize("Admin")]
        [HttpPost("doSaveParamsSecurityAction_Params")]
        public async Task doSaveParamsSecurityAction_Params([FromBody] Controllers.ReqParams.ReqParams_ParamsSecurity _reqParams)
        {
            try
            {
                // Each of the three fields is overwritten in place with its decryption, so the
                // object handed to the service holds plaintext only. All three are decrypted
                // unconditionally. If Decrypt throws, the service is never called, and the error
                // reaches the general catch as 501 unless it is a CustomInternalException.
                _reqParams.OLD_PASSWORD = mRSAHelper.Decrypt(_reqParams.OLD_PASSWORD);
                _reqParams.NEW_PASSWORD = mRSAHelper.Decrypt(_reqParams.NEW_PASSWORD);
                _reqParams.CONFIRM_PASSWORD = mRSAHelper.Decrypt(_reqParams.CONFIRM_PASSWORD);

                // Awaited, so a fault in the service task is caught by the handlers below.
                await mParamsService.doSaveParamsSecurityAction_Params(_reqParams);
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (System.Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }

        [CAdminAuthorize("Admin")]
        [HttpPost("doSaveParamsEmailAction_Params")]
        public Model_Params doSaveParamsEmailAction_Params([FromBody] Controllers.ReqParams.ReqParams_ParamsEmail _reqParams)
        {
            try
            {
                // Only a non-empty SMTP password is decrypted. A null or empty value is forwarded
                // as received, so Decrypt is never called on no input.
                if (!string.IsNullOrEmpty(_reqParams.SMTP_PASSWORD))
                    _reqParams.SMTP_PASSWORD = mRSAHelper.Decrypt(_reqParams.SMTP_PASSWORD);

                // The body, with its password now decrypted, goes to the service, and the updated
                // Model_Params is returned.
                return mParamsService.doSaveParamsEmailAction_Params(_reqParams);
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (System.Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }

        /// <summary>
        /// The service method's name is spelled doSaveParamsEdiTraceAction_Params; the body is
        /// passed whole and the returned Model_Params is sent back.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doSaveParamsEditraceAction_Params")]
        public Model_Params doSaveParamsEditraceAction_Params([FromBody] Controllers.ReqParams.ReqParams_ParamsEditrace _reqParams)
        {
            try
            {
                return mParamsService.doSaveParamsEdiTraceAction_Params(_reqParams);
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (System.Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }

        /// <summary>
        /// Takes no body, so the test relies only on settings already available to the service.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doTestSMTPConfigAction_Params")]
        public async Task doTestSMTPConfigAction_Params()
        {
            try
            {
                // Any failure in the test surfaces at this await and comes back through the same
                // 500 or 501 mapping as the other actions.
                await mParamsService.doTestSMTPConfigAction_Params();
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (System.Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }

        /// <summary>
        /// Only the EMAIL field of the body is forwarded to the service.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doSaveAdminEmailAction_Params")]
        public async Task doSaveAdminEmailAction_Params([FromBody] Controllers.ReqParams.ReqParams_AdminEmail _reqParams)
        {
            try
            {
                await mParamsService.doSaveAdminEmailAction_Params(_reqParams.EMAIL);
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (System.Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }

        /// <summary>
        /// Synchronous; only COMPANY_NAME is passed on, and the action returns no body.
        /// </summary>
        [CAdminAuthorize("Admin")]
        [HttpPost("doSaveCompanyNameAction_Params")]
        public void doSaveCompanyNameAction_Params([FromBody] Controllers.ReqParams.ReqParams_CompanyName _reqParams)
        {
            try
            {
                mParamsService.doSaveCompanyNameAction_Params(_reqParams.COMPANY_NAME);
            }
            catch (CustomInternalException _exception)
            {
                throw new CustomApiException(HttpStatusCode.InternalServerError,
                    _exception.ErrorCode,
                    _exception.ErrorDescription,
                    _exception.ReasonPhrase,
                    _exception.ErrorStackTrace);
            }
            catch (System.Exception _exception)
            {
                throw new CustomApiException(HttpStatusCode.NotImplemented,
                    -1,
                    _exception.Message,
                    "Une erreur inconnue est survenue lors du traitement.",
                    _exception.StackTrace);
            }
        }
    }
}
