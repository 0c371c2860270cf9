/*
 * Tests the app-facing routes in two ways. Over HTTP, each endpoint is expected to be refused at
 * the app-token filter; in-process, controllers built by Controller<T> on the provider from
 * Services() are called directly. Most tests begin with AssertRefusedByGateTAsync and then reach
 * InstallAsync directly or through a helper, so the core install and an app row with an encrypted
 * licence key exist. They seed rows on the core database with raw SQL and check the outcome
 * through controllers, services or the library classes. Services() builds a new provider and scope
 * on each call, so services from separate calls share no scoped state such as the unit of work.
 */
using System.Data.SqlClient;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Text;
using cadmin_api.Controllers.NorsatecApps;
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Exceptions;
using cadmin_api.Helpers.NorsatecApplicationLibResolver;
using cadmin_api.Middlewares;
using cadmin_api.QueryParams;
using cadmin_api.Services.AliasService;
using cadmin_api.Services.AppTokenService;
using cadmin_api.Services.LicenceService;
using cadmin_api.Services.PermissionService;
using cadmin_api.Services.PlanificationService;
using cadmin_api.Services.TokenServices;
using cadmin_api.Services.UserService;
using cadmin_api.Services.UserTokenService;
using melvatra.Common.Api.PlanificationApiUtils;
using melvatra.Common.Exceptions;
using melvatra.Common.Libs.NorsatecCoreLib;
using melvatra.Common.Models;
using melvatra.Common.Utils.AppTokenUtils;
using melvatra.Common.Utils.RSAHelper;
using melvatra.Common.Utils.string_cipher;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using norsatec_keygen_lib.Models;
using Xunit;

namespace cadmin.Tests
{
    /// Own API process and database: the ABS_APPS row of the calling app (EDITRACE, with a licence
    /// key) is written before the first call that gate G2 checks.
    [CollectionDefinition("norsatecApps")]
    public class NorsatecAppsCollection : ICollectionFixture<ApiFixture> { }

    /// J46–J57: the calls of the other apps on the running program and the library they use. Gate
    /// T's licence step decodes the app's key, which the keygen stand-in refuses; behind it the
    /// controllers are run in-process with what the gate hands on (HttpContext.Items
    /// ["NORSATEC_APP_ID"] and the signed-in user), on services joined as in Program.cs.
    [Collection("norsatecApps")]
    public class NorsatecAppsJobsTests
    {
        /// <summary>
        /// Prefixed to every action in the HTTP checks.
        /// </summary>
        private const string Route = "/api/NorsatecApps/";
        /// <summary>
        /// Stored in HttpContext.Items, and expected in token claims and in the APP_ID of listed
        /// rows.
        /// </summary>
        private const NORSATEC_APPLICATION_ID AppId = NORSATEC_APPLICATION_ID.EDITRACE;
        private readonly ApiFixture mFixture;

        public NorsatecAppsJobsTests(ApiFixture _fixture)
        {
            mFixture = _fixture;
        }

        [Fact]
        public async Task J46_generates_an_app_token_and_returns_its_id()
        {
            // Also ensures the install and app row exist, through InstallAsync.
            string id = await GenerateAppTokenAsync();

            using SqlConnection connection = await OpenAsync();
            using SqlCommand command = new SqlCommand("SELECT [APP_TOKEN], [APP_ID], [TARGET_APP_ID] FROM [ABS_APPS_TOKENS] WHERE [ID] = @ID", connection);
            command.Parameters.AddWithValue("@ID", id);
            using SqlDataReader reader = command.ExecuteReader();
            Assert.True(reader.Read());
            // The token row records the core app as issuer in APP_ID and the requested app in
            // TARGET_APP_ID.
            Assert.Equal((int)NORSATEC_APPLICATION_ID.NORSATEC_CORE, reader["APP_ID"]);
            Assert.Equal((int)AppId, reader["TARGET_APP_ID"]);
            // The token's APP_ID claim holds the target app's id as a decimal string, which is
            // what ToString("D") gives for the enum.
            Assert.Equal(AppId.ToString("D"), Services().GetRequiredService<ITokenServices>().GetPrincipalFromExpiredToken((string)reader["APP_TOKEN"]).FindFirst("APP_ID").Value);
        }

        [Fact]
        public async Task J47_lists_the_aliases_of_the_calling_app()
        {
            // Also installs the app row, since issuing the app token goes through InstallAsync.
            await AssertRefusedByGateTAsync(HttpMethod.Get, "Alias/doGetAliasesAction_Alias");
            // Three aliases: one to be granted, one under a different APP_ID, and one under the
            // same app that is left ungranted.
            await ExecuteAsync("INSERT INTO [ABS_ALIAS] ([GUID], [NOM_BASE], [APP_ID], [IS_CONNECTED], [DATE_CREATION]) VALUES (LOWER(NEWID()), 'J47', 3, 1, GETDATE()), (LOWER(NEWID()), 'J47 report', 2, 1, GETDATE()), (LOWER(NEWID()), 'J47 not granted', 3, 1, GETDATE())");
            // The user holds the permissions of the alias J47 only (its alias node, editrace-{ID}).
            using (SqlConnection connection = await OpenAsync())
                await GrantAdminAsync("editrace-" + await new SqlCommand("SELECT [ID] FROM [ABS_ALIAS] WHERE [NOM_BASE] = 'J47'", connection).ExecuteScalarAsync());

            // Called in-process as the signed-in admin with AppId in HttpContext.Items, standing
            // in for a request that got past the filter.
            List<Model_Alias> aliases = await Controller<AliasController>().doGetAliasesAction_Alias();

            // Only the granted alias comes back; the ungranted one of the same app is filtered out
            // by permission.
            Assert.Contains(aliases, alias => alias.NOM_BASE == "J47");
            Assert.DoesNotContain(aliases, alias => alias.NOM_BASE == "J47 not granted");
            // This also rules out the row under the other APP_ID.
            Assert.All(aliases, alias => Assert.Equal(AppId, alias.APP_ID));
        }

        [Fact]
        public async Task J48_login_refuses_an_expired_or_unreadable_licence_and_user_tokens_take_the_seats()
        {
            // The password comes from ApiFixture.AdminPassword.
            var login = new ReqParams_AuthModulesLogin { UserName = "norsatecAdmin", Password = ApiFixture.AdminPassword };
            await AssertRefusedByGateTAsync(HttpMethod.Post, "Auth/Login", login);

            // No ABS_APPS row for EDIREPORT: its licence counts as expired.
            CustomApiException expired = await Assert.ThrowsAsync<CustomApiException>(() => Controller<AuthController>(NORSATEC_APPLICATION_ID.EDIREPORT).Login(login));
            // With no ABS_APPS row for that app, the login fails with the installation-licence
            // error code.
            Assert.Equal(CommonErrorCodes.ERR_INSTALLATION_LICENCE_APP, expired.ErrorCode);
            Assert.Contains("La licence de l'application a expirée", expired.ErrorDescription);
            // EDITRACE's key is read and refused by the keygen stand-in.
            CustomApiException refused = await Assert.ThrowsAsync<CustomApiException>(() => Controller<AuthController>().Login(login));
            // The calling app's row exists, but its key is refused when read, so login fails at
            // that point.
            Assert.Contains("Clé de licence refusée", refused.ErrorDescription);

            // The seats of a licence are its NOMBRE_POSTE, taken by the users holding a token.
            IServiceProvider services = Services();
            // These services come from a single provider, so the token issued below is seen by the
            // second seat check.
            IUserTokenService userTokenService = services.GetRequiredService<IUserTokenService>();
            Model_User admin = await services.GetRequiredService<UserManager<Model_User>>().FindByNameAsync("norsatecAdmin");
            // A licence with a single seat, checked against the user tokens issued for its
            // application.
            Licence_Model licence = new Licence_Model { APPLICATION_ID = NORSATEC_APPLICATION_ID.EDISAUV, NOMBRE_POSTE = 1 };
            // No token has been issued for this app yet, so a seat remains.
            Assert.True(userTokenService.doCheckRemainsUserTokensAction_UserToken(licence));

            // Issuing one user token takes the only seat, so the same check must then return
            // false.
            string accessToken = userTokenService.GenerateUserToken(admin, NORSATEC_APPLICATION_ID.EDISAUV);

            // The token's claims are read back for the user name and the app id.
            ClaimsPrincipal principal = services.GetRequiredService<ITokenServices>().GetPrincipalFromExpiredToken(accessToken);
            Assert.Equal("norsatecAdmin", principal.Identity.Name);
            Assert.Equal(NORSATEC_APPLICATION_ID.EDISAUV.ToString("D"), principal.FindFirst("APP_ID").Value);
            Assert.False(userTokenService.doCheckRemainsUserTokensAction_UserToken(licence));
        }

        [Fact]
        public async Task J49_returns_the_user_of_an_access_token()
        {
            // The filter refuses the HTTP call before the empty request body is ever read.
            await AssertRefusedByGateTAsync(HttpMethod.Post, "Auth/GetUserByToken", new ReqParams_AuthAccessToken());
            string accessToken = await UserTokenAsync();

            // A token just issued for the admin maps back to that user.
            Model_User user = await Controller<AuthController>().GetUserByToken(new ReqParams_AuthAccessToken { AccessToken = accessToken });

            Assert.Equal("norsatecAdmin", user.UserName);
            // An expired access token is refused with CustomApiException.
            await Assert.ThrowsAsync<CustomApiException>(() => Controller<AuthController>().GetUserByToken(new ReqParams_AuthAccessToken { AccessToken = ApiFixture.ExpiredAccessToken("norsatecAdmin") }));
        }

        [Fact]
        public async Task J50_renews_the_refresh_token()
        {
            await AssertRefusedByGateTAsync(HttpMethod.Post, "Auth/RefreshToken", new ReqParams_AuthModulesRefreshToken());
            await InstallAsync();
            // An expired access token is the normal input for a refresh; only its claims are
            // needed.
            string accessToken = ApiFixture.ExpiredAccessToken("norsatecAdmin");
            IServiceProvider services = Services();
            Model_User admin = await services.GetRequiredService<UserManager<Model_User>>().FindByNameAsync("norsatecAdmin");
            // A new refresh token with a seven-day expiry is stored through IUserService, so the
            // refresh request below has a valid token to match.
            admin.RefreshToken = services.GetRequiredService<ITokenServices>().GenerateRefreshToken();
            admin.RefreshTokenExpiryTime = DateTime.Now.AddDays(7);
            await services.GetRequiredService<IUserService>().doUpdateRefreshTokenUserAction(admin);
            var request = new ReqParams_AuthModulesRefreshToken { AccessToken = accessToken, RefreshToken = admin.RefreshToken };

            // The controller wraps the new pair in OkObjectResult; Assert.IsType both checks that
            // type and unwraps it.
            var renewed = (Model_AuthenticatedAccess)Assert.IsType<OkObjectResult>(await Controller<AuthController>().RefreshToken(request)).Value;

            ClaimsPrincipal principal = services.GetRequiredService<ITokenServices>().GetPrincipalFromExpiredToken(renewed.AccessToken);
            Assert.Equal("norsatecAdmin", principal.Identity.Name);
            Assert.Equal(AppId.ToString("D"), principal.FindFirst("APP_ID").Value);
            // JwtSecurityToken parses the string without validating it; ValidTo is in UTC, hence
            // the UtcNow comparison.
            Assert.True(new JwtSecurityToken(renewed.AccessToken).ValidTo > DateTime.UtcNow);
            // The refresh token is rotated, not reused.
            Assert.NotEqual(admin.RefreshToken, renewed.RefreshToken);
            // A fresh Services() scope reads the user back from the database, which proves the new
            // refresh token was saved.
            Assert.Equal(renewed.RefreshToken, (await Services().GetRequiredService<UserManager<Model_User>>().FindByNameAsync("norsatecAdmin")).RefreshToken);
            // Replaying the first request fails, because its refresh token is no longer the stored
            // one.
            await Assert.ThrowsAsync<CustomApiException>(() => Controller<AuthController>().RefreshToken(request));
        }

        [Fact]
        public async Task J51_revokes_the_tokens_of_the_user_for_the_calling_app()
        {
            // The HTTP call is refused before the empty revoke request is read.
            await AssertRefusedByGateTAsync(HttpMethod.Post, "Auth/RevokeUserToken", new ReqParams_AuthModulesRevokeToken());
            // Issues an admin token for AppId, so there is something to revoke.
            await UserTokenAsync();
            Model_User admin = await Services().GetRequiredService<UserManager<Model_User>>().FindByNameAsync("norsatecAdmin");
            // A second, non-admin user is created over HTTP with an admin login; the password is
            // sent encrypted through ApiFixture.Encrypt.
            HttpRequestMessage saveUser = new HttpRequestMessage(HttpMethod.Post, "/api/Users/doSaveUserAction_Users")
            {
                Content = new StringContent(JsonConvert.SerializeObject(new { UserName = "j51user", Password = ApiFixture.Encrypt("User#2024a"), AccountEnabled = true }), Encoding.UTF8, "application/json")
            };
            saveUser.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", await mFixture.LoginAsync());
            Assert.Equal(HttpStatusCode.OK, (await mFixture.Client.SendAsync(saveUser)).StatusCode);

            // Another, non-admin user may not revoke them.
            await Assert.ThrowsAsync<CustomApiException>(() => Controller<AuthController>(AppId, "j51user").RevokeToken(new ReqParams_AuthModulesRevokeToken { UserId = admin.Id }));
            // The refused revoke must leave the admin's tokens for this app untouched.
            Assert.NotEmpty(Services().GetRequiredService<IUnitOfWork>().UserTokenDao.runQuery_doGetUserTokensOfApp(AppId).Where(token => token.USER_ID == admin.Id));

            // The admin revoking its own tokens succeeds with 204 No Content.
            Assert.IsType<NoContentResult>(await Controller<AuthController>().RevokeToken(new ReqParams_AuthModulesRevokeToken { UserId = admin.Id }));

            // Revoking also clears the stored refresh token.
            Assert.Null((await Services().GetRequiredService<UserManager<Model_User>>().FindByIdAsync(admin.Id)).RefreshToken);
            using SqlConnection connection = await OpenAsync();
            using SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM [ABS_USERS_TOKEN] WHERE [USER_ID] = @USER_ID AND [APP_ID] = @APP_ID", connection);
            command.Parameters.AddWithValue("@USER_ID", admin.Id);
            command.Parameters.AddWithValue("@APP_ID", (int)AppId);
            // No user-token rows are left for that user and app.
            Assert.Equal(0, (int)await command.ExecuteScalarAsync());
        }

        [Fact]
        public async Task J52_lists_the_planifications_of_the_calling_app()
        {
            // The empty object is sent only to give the POST a JSON body.
            await AssertRefusedByGateTAsync(HttpMethod.Post, "Planification/doGetPlanificationsAction_Planification", new { });
            Model_Planification saved = await SavePlanificationAsync("J52");
            // A planification under another APP_ID is inserted, which must not show up in the list
            // below.
            await ExecuteAsync("INSERT INTO [ABS_PLANIFICATION] ([NOM_PLANIFICATION], [PERIODICITE_PLANIFICATION], [APP_ID], [DATE_CREATION]) VALUES ('J52 CAdmin', 1, 1, GETDATE())");

            // The query parameters are left at their defaults.
            List<Model_Planification> planifications = Controller<PlanificationController>().doGetPlanificationsAction_Planification(new QueryParams_Planification());

            Assert.Contains(planifications, planification => planification.ID == saved.ID);
            // Every listed planification carries the calling app's id, which also excludes the row
            // inserted above.
            Assert.All(planifications, planification => Assert.Equal(AppId, planification.APP_ID));
        }

        [Fact]
        public async Task J53_saves_a_planification_of_the_calling_app()
        {
            await AssertRefusedByGateTAsync(HttpMethod.Post, "Planification/doSavePlanificationJobAction_Planification", new Model_Planification());

            Model_Planification saved = await SavePlanificationAsync("J53");

            // The ID is assigned by the database on insert.
            Assert.True(saved.ID > 0);
            Assert.Equal(AppId, saved.APP_ID);
            // A newly saved job starts out waiting.
            Assert.Equal(STATUS_PLANIFICATION.EN_ATTENTE, saved.LAST_STATUS_PLANIFICATION_JOB);
            // A periodic job whose CRON_EXPRESSION is plain words, not cron syntax, is refused.
            await Assert.ThrowsAsync<CustomApiException>(() => Controller<PlanificationController>().doSavePlanificationJobAction_Planification(new Model_Planification { NOM_PLANIFICATION = "J53 cron", PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.PERIODIQUE, CRON_EXPRESSION = "every minute" }));
        }

        [Fact]
        public async Task J54_cancels_a_planification_of_the_calling_app()
        {
            // The id in the path is never looked up, because the filter refuses the request first.
            await AssertRefusedByGateTAsync(HttpMethod.Post, "Planification/doCancelPlanificationJobAction_Planification/1", new { });
            Model_Planification saved = await SavePlanificationAsync("J54");

            // Synchronous; it cancels the job only for the app id taken from HttpContext.Items.
            Controller<PlanificationController>().doCancelPlanificationJobAction_Planification(saved.ID);

            // Read back through the service for the same app, from a fresh scope.
            Model_Planification cancelled = Services().GetRequiredService<IPlanificationService>().doGetPlanificationAction_Planification(AppId, saved.ID);
            Assert.Equal(STATUS_PLANIFICATION.ANNULE, cancelled.LAST_STATUS_PLANIFICATION_JOB);
            Assert.Equal("Planification Annulée", cancelled.LAST_RESULT_PLANIFICATION_JOB);
        }

        [Fact]
        public async Task J55_core_lib_returns_the_params_module_infos_and_aliases_of_an_app()
        {
            await InstallAsync();
            await ExecuteAsync("INSERT INTO [ABS_ALIAS] ([GUID], [NOM_BASE], [APP_ID], [IS_CONNECTED], [DATE_CREATION]) VALUES (LOWER(NEWID()), 'J55', 3, 1, GETDATE())");
            // The library works on the core connection string alone, without the API or the
            // service provider.
            IcclNorsatecCoreLib coreLib = new cclNorsatecCoreLib(mFixture.CoreConnectionString);

            using (SqlConnection connection = await OpenAsync())
                Assert.Equal(await new SqlCommand("SELECT [ID] FROM [ABS_PARAMS]", connection).ExecuteScalarAsync(), coreLib.doGetAppParams().ID);
            // EDITRACE's key is refused by the keygen stand-in; EDIREPORT is not installed.
            Assert.Contains("Clé de licence refusée", Assert.ThrowsAny<Exception>(() => coreLib.doGetNorsatecModuleInfos(AppId)).Message);
            // An app with no ABS_APPS row yields null instead of an exception.
            Assert.Null(coreLib.doGetNorsatecModuleInfos(NORSATEC_APPLICATION_ID.EDIREPORT));
            // Aliases come back for the given app only, and the one inserted above is among them.
            List<Model_Alias> aliases = coreLib.doGetNorsatecModuleAliases(AppId);
            Assert.Contains(aliases, alias => alias.NOM_BASE == "J55");
            Assert.All(aliases, alias => Assert.Equal(AppId, alias.APP_ID));
            // GrantAdminAsync replaces the admin's whole permission list, and the library must
            // read the new code back.
            await GrantAdminAsync("editrace-55");
            Assert.Contains("editrace-55", coreLib.doGetUserByUsername("norsatecAdmin").CODES_PERMISSIONS);
        }

        [Fact]
        public async Task J56_app_token_utils_reads_a_token_by_its_id()
        {
            string id = await GenerateAppTokenAsync();

            // Reads the token row written by GenerateAppTokenAsync, straight from the core
            // database.
            Model_AppToken appToken = ((IcclAppTokenUtils)new cclAppTokenUtils(mFixture.CoreConnectionString)).doGetAppToken_cclAppTokenUtils(id);

            Assert.Equal(id, appToken.ID);
            // The read-back row carries the requested app as TARGET_APP_ID, and the claim check
            // below confirms it holds the matching token.
            Assert.Equal(AppId, appToken.TARGET_APP_ID);
            Assert.Equal(AppId.ToString("D"), Services().GetRequiredService<ITokenServices>().GetPrincipalFromExpiredToken(appToken.APP_TOKEN).FindFirst("APP_ID").Value);
        }

        [Fact]
        public async Task J57_planification_api_utils_posts_to_the_api_and_surfaces_the_refusal_of_gate_T()
        {
            // A real app token, so the refusal seen below comes from the licence step, not from a
            // missing token.
            string appToken = await AppTokenAsync();
            // The HttpClientFactory comes from a throwaway service collection, and the base
            // address is the fixture's own API.
            IcclPlanificationApiUtils api = new cclPlanificationApiUtils(AppId, new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), mFixture.Client.BaseAddress.ToString());

            // Each of the three calls makes one HTTP request to the API.
            foreach (Func<Task> call in new Func<Task>[] {
                () => api.doGetPlanificationsAction_Planification(appToken),
                () => api.doSavePlanificationJobAction_Planification(appToken, new Model_Planification { NOM_PLANIFICATION = "J57" }),
                () => api.doCancelPlanificationJobAction_Planification(appToken, 1) })
            {
                // Each call, the listing included, surfaces as a CustomInternalException.
                CustomInternalException refused = await Assert.ThrowsAsync<CustomInternalException>(call);
                // All three, the listing included, report ERR_HTTP_REQUEST_POST.
                Assert.Equal(CustomInternalException.ERR_HTTP_REQUEST_POST, refused.ErrorCode);
                // ErrorDescription carries the API's error body, which cclErrorDetails parses to
                // get the message.
                Assert.Contains("Clé de licence refusée", new cclErrorDetails(refused.ErrorDescription).Message);
            }
            // Without a token the call fails on the APP_TOKEN_0001 message instead of the licence
            // refusal.
            CustomInternalException noToken = await Assert.ThrowsAsync<CustomInternalException>(() => api.doGetPlanificationsAction_Planification(null));
            Assert.Contains(AppTokenServiceErrorMessages.APP_TOKEN_0001, noToken.ErrorDescription);
        }

        /// Gate T over HTTP: with the APP_TOKEN, the app's key is decoded and refused (the keygen
        /// stand-in's refusal, as the same filter shows in-process); without a header, the token step refuses with APP_TOKEN_0001.
        private async Task AssertRefusedByGateTAsync(HttpMethod _method, string _action, object _body = null)
        {
            // Issuing the token also runs InstallAsync, so every test calling this has the app row
            // afterwards.
            string appToken = await AppTokenAsync();
            // The filter is given a bare context whose only input is the token header, so the
            // licence refusal comes from the token alone.
            DefaultHttpContext httpContext = new DefaultHttpContext();
            httpContext.Request.Headers["NORSATEC-TOKEN"] = appToken;
            AuthorizationFilterContext filterContext = new AuthorizationFilterContext(new ActionContext(httpContext, new RouteData(), new ActionDescriptor()), new List<IFilterMetadata>());
            // The filter is created from the test's services and runs in-process, and its refusal
            // surfaces as a CustomInternalException.
            Assert.Contains("Clé de licence refusée", Assert.Throws<CustomInternalException>(() => ActivatorUtilities.CreateInstance<NorsatecAppTokenFilter>(Services()).OnAuthorization(filterContext)).Message);
            // Two requests go out: first with the token header, then with no header at all.
            foreach (string token in new[] { appToken, null })
            {
                HttpRequestMessage request = new HttpRequestMessage(_method, Route + _action);
                if (_body != null) request.Content = new StringContent(JsonConvert.SerializeObject(_body), Encoding.UTF8, "application/json");
                // The second pass sends no header at all, not an empty one.
                if (token != null) request.Headers.Add("NORSATEC-TOKEN", token);
                HttpResponseMessage response = await mFixture.Client.SendAsync(request);
                // Both refusals return a body that parses as cclErrorDetails.
                cclErrorDetails error = JsonConvert.DeserializeObject<cclErrorDetails>(await response.Content.ReadAsStringAsync());
                if (token != null)
                {
                    Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                    Assert.Contains("Clé de licence refusée", error.Message);
                }
                else
                {
                    Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                    // A missing header gives the invalid-token status code and message, not the
                    // licence error.
                    Assert.Equal(CommonErrorCodes.ERR_APP_TOKEN_INVALID, error.StatusCode);
                    Assert.Equal(AppTokenServiceErrorMessages.APP_TOKEN_0001, error.Message);
                }
            }
        }

        /// J2, then the ABS_APPS row of EDITRACE with an (encrypted) licence key, before any call
        /// that gate G2 checks.
        private async Task InstallAsync()
        {
            // Runs the fixture's install before the app row is checked.
            await mFixture.InstallAsync();
            using SqlConnection connection = await OpenAsync();
            // The insert happens only when no row has APP_ID 3, so repeated calls within the
            // shared fixture add no duplicates.
            if ((int)await new SqlCommand("SELECT COUNT(*) FROM [ABS_APPS] WHERE [APP_ID] = 3", connection).ExecuteScalarAsync() == 0)
            {
                using SqlCommand command = new SqlCommand("INSERT INTO [ABS_APPS] ([ID], [APP_ID], [APP_NAME], [APP_LICENCE_KEY], [DATE_INSTALLATION]) VALUES (LOWER(NEWID()), 3, 'EdiTrace', @KEY, GETDATE())", connection);
                // The licence key is stored encrypted.
                command.Parameters.AddWithValue("@KEY", new cclStringCipherUtils().Encrypt("EDITRACE-LICENCE-KEY"));
                await command.ExecuteNonQueryAsync();
            }
        }

        /// J46 for EDITRACE.
        private async Task<string> GenerateAppTokenAsync()
        {
            // The app row must exist before the app token is generated.
            await InstallAsync();
            // This call is sent with no Authorization header.
            HttpResponseMessage response = await mFixture.Client.PostAsync(Route + "AppToken/doGenerateAppToken", new StringContent(JsonConvert.SerializeObject(new ReqParams_AppTokenGeneration { APP_ID = AppId }), Encoding.UTF8, "application/json"));
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            // The body is a JSON string, so trimming its quotes leaves the bare id.
            return body.Trim('"');
        }

        /// The APP_TOKEN an app sends in NORSATEC-TOKEN, read back by id (J56).
        private async Task<string> AppTokenAsync()
        {
            // Generates a token, then reads its row back by id to get the token text sent in the
            // header.
            return ((IcclAppTokenUtils)new cclAppTokenUtils(mFixture.CoreConnectionString)).doGetAppToken_cclAppTokenUtils(await GenerateAppTokenAsync()).APP_TOKEN;
        }

        /// An access token of norsatecAdmin for EDITRACE, as J48 issues it.
        private async Task<string> UserTokenAsync()
        {
            // Makes sure the app row exists before issuing the token.
            await InstallAsync();
            IServiceProvider services = Services();
            // Issues the token from a fresh scope, for AppId.
            return services.GetRequiredService<IUserTokenService>().GenerateUserToken(await services.GetRequiredService<UserManager<Model_User>>().FindByNameAsync("norsatecAdmin"), AppId);
        }

        /// The permission codes of norsatecAdmin, stored as the program stores them.
        private async Task GrantAdminAsync(params string[] _codes)
        {
            UserManager<Model_User> userManager = Services().GetRequiredService<UserManager<Model_User>>();
            Model_User admin = await userManager.FindByNameAsync("norsatecAdmin");
            // The list is replaced, not extended, so earlier grants are dropped.
            admin.CODES_PERMISSIONS = _codes.ToList();
            // Saves through UserManager, which goes to the UserDao store registered in Services().
            await userManager.UpdateAsync(admin);
        }

        private async Task<Model_Planification> SavePlanificationAsync(string _name)
        {
            // Makes sure the app row exists before saving.
            await InstallAsync();
            // A one-off job set to run a day later; its save also assigns the ID.
            return await Controller<PlanificationController>().doSavePlanificationJobAction_Planification(new Model_Planification { NOM_PLANIFICATION = _name, PERIODICITE_PLANIFICATION = PERIODICITE_PLANIFICATION.UNIQUE, DATE_EXECUTION = DateTime.Now.AddDays(1) });
        }

        /// A controller as gate T leaves it: the app id in HttpContext.Items and a user (norsatecAdmin) signed in.
        private T Controller<T>(NORSATEC_APPLICATION_ID _appId = AppId, string _userName = "norsatecAdmin") where T : ControllerBase
        {
            // Each controller gets its own provider and scope from Services().
            IServiceProvider services = Services();
            // Constructor dependencies are resolved from that provider.
            T controller = ActivatorUtilities.CreateInstance<T>(services);
            controller.ControllerContext = new ControllerContext
            {
                HttpContext = new DefaultHttpContext { RequestServices = services, User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, _userName) }, "Bearer")) }
            };
            // The app id is stored as an int.
            controller.HttpContext.Items["NORSATEC_APP_ID"] = (int)_appId;
            return controller;
        }

        /// The services as Program.cs joins them, in one scope, on this fixture's core database. The
        /// unit of work reads its connection string from the connection file in the working
        /// directory (the API process's, not this one's), so the same string is set on it here.
        private IServiceProvider Services()
        {
            // Settings and the RSA key file are read relative to the source directory, not the
            // test's working directory.
            string src = ApiFixture.SourceDir();
            IConfiguration configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(src, "appsettings.json")).Build();
            ServiceCollection services = new ServiceCollection();
            services.AddLogging();
            services.AddMemoryCache();
            services.AddSingleton(configuration);
            // A single mapping from Model_User onto itself.
            services.AddAutoMapper(cfg => cfg.CreateMap<Model_User, Model_User>());
            // The unit of work comes from the fixture, one per scope, so it uses the fixture's
            // core database.
            services.AddScoped<IUnitOfWork>(_ => mFixture.UnitOfWork());
            // The private key path is taken from the Rsa:PrivateKeyFile setting.
            services.AddSingleton<IcclRSAHelper>(new cclRSAHelper(File.ReadAllText(Path.Combine(src, configuration["Rsa:PrivateKeyFile"]))));
            services.AddScoped<INorsatecApplicationLibResolver, NorsatecApplicationLibResolver>();
            services.AddScoped<IAliasService, AliasService>();
            services.AddScoped<IAppTokenService, AppTokenService>();
            services.AddScoped<ILicenceService, LicenceService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<ITokenServices, TokenServices>();
            services.AddScoped<IUserTokenService, UserTokenService>();
            services.AddScoped<IUserService, UserService>();
            services.AddScoped<IPlanificationService, PlanificationService>();
            // The identity stores come from the unit of work's DAOs, so UserManager reads and
            // writes the same database.
            services.AddScoped<IUserStore<Model_User>>(sp => sp.GetRequiredService<IUnitOfWork>().UserDao);
            services.AddScoped<IRoleStore<Model_Role>>(sp => sp.GetRequiredService<IUnitOfWork>().RoleDao);
            services.AddIdentityCore<Model_User>().AddRoles<Model_Role>();
            // The root provider and its scope are never disposed; each call makes new ones.
            return services.BuildServiceProvider().CreateScope().ServiceProvider;
        }

        private async Task<SqlConnection> OpenAsync()
        {
            // The caller owns the open connection and must dispose it.
            SqlConnection connection = new SqlConnection(mFixture.CoreConnectionString);
            await connection.OpenAsync();
            return connection;
        }

        private async Task ExecuteAsync(string _sql)
        {
            using SqlConnection connection = await OpenAsync();
            // The command itself is not disposed; the connection is closed by the using above.
            await new SqlCommand(_sql, connection).ExecuteNonQueryAsync();
        }
    }
}
