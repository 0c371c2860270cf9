/*
 * Exercises the server's install and configuration endpoints over HTTP and checks their effects on
 * SQL Server and on disk. Tests that need an installed program call InstallAsync on the shared
 * fixture first, so they hold in whatever order xUnit picks. Tests about a program not yet
 * configured start their own server process and dispose of it at the end.
 */
using System.Data.SqlClient;
using System.Net;
using System.Net.Http.Json;
using cadmin_api.Controllers.ReqParams;
using melvatra.Common.Models;
using Microsoft.AspNetCore.Identity;
using Newtonsoft.Json.Linq;
using Xunit;

namespace cadmin.Tests
{
    /// The setup jobs J1–J5 and the first gate, over HTTP on the running program.
    [Collection("api")]
    public class SetupTests
    {
        private readonly ApiFixture mApi;

        public SetupTests(ApiFixture api)
        {
            mApi = api;
        }

        [Fact]
        public async Task J5_Ping_answers()
        {
            Assert.Equal(HttpStatusCode.OK, (await mApi.Client.GetAsync("/Ping")).StatusCode);
        }

        [Fact]
        public async Task J1_accepts_right_sql_settings_and_refuses_a_wrong_password()
        {
            // The fixture's own SQL settings are the valid case. The wrong case keeps the same
            // instance and user and changes only the password, so the refusal can only come from
            // authentication.
            var right = await mApi.Client.PostAsJsonAsync("/api/App/doTestSqlConfigurationAction_App", mApi.SqlConfig);
            Assert.Equal(HttpStatusCode.OK, right.StatusCode);

            var wrongPassword = new ReqParams_AppSqlConfiguration
            {
                SQL_Instance = mApi.SqlConfig.SQL_Instance,
                SQL_TypeAuthentification = Enum_TypeAuthentificationSQL.SQL,
                SQL_Username = ApiFixture.SqlUser,
                SQL_Password = "wrong"
            };
            var wrong = await mApi.Client.PostAsJsonAsync("/api/App/doTestSqlConfigurationAction_App", wrongPassword);
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            // The refusal body carries this French message text, so the test is tied to that
            // wording.
            Assert.Contains("Impossible de se connecter", await wrong.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task J2_install_creates_the_core_database_its_params_and_the_administrator()
        {
            await mApi.InstallAsync();

            using var connection = new SqlConnection(mApi.CoreConnectionString);
            connection.Open();
            // Each count only has to run: ExecuteScalar throws on a missing table, and that is the
            // whole check.
            foreach (string table in new[] { "ABS_ALIAS", "ABS_APPS", "ABS_APPS_TOKENS", "ABS_PARAMS", "ABS_PLANIFICATION", "ABS_PLANIFICATION_JOB", "ABS_ROLES", "ABS_USERS", "ABS_USERS_TOKEN", "ABS_XSRF_TOKENS" })
                new SqlCommand($"SELECT COUNT(*) FROM [{table}]", connection).ExecuteScalar();

            using (var reader = new SqlCommand("SELECT [NOM_SOCIETE], [INSTALLATION_DIR], [CONSOLE_VERSION] FROM [ABS_PARAMS]", connection).ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal("Société Test", reader.GetString(0));
                Assert.Equal(mApi.InstallationDir, reader.GetString(1));
                Assert.Equal("2.6.4", reader.GetString(2));
                // A second Read returning false shows the install writes exactly one parameters
                // row.
                Assert.False(reader.Read());
            }
            using (var reader = new SqlCommand("SELECT [Role], [PasswordHash] FROM [ABS_USERS] WHERE [UserName] = 'norsatecAdmin'", connection).ExecuteReader())
            {
                Assert.True(reader.Read());
                Assert.Equal((int)Enum_UserRole.ADMIN, reader.GetInt32(0));
                // The stored hash is verified with the ASP.NET Core Identity hasher against the
                // fixture's admin password, so the install must store a hash in that hasher's
                // format.
                Assert.Equal(PasswordVerificationResult.Success,
                    new PasswordHasher<Model_User>().VerifyHashedPassword(new Model_User(), reader.GetString(1), ApiFixture.AdminPassword));
            }
            Assert.True(File.Exists(Path.Combine(mApi.InstallationDir, "Uploads", "default_logo.png")));
            // The version folder name matches the CONSOLE_VERSION value asserted above.
            Assert.True(File.Exists(Path.Combine(mApi.InstallationDir, "NorsatecDownload", "2.6.4", "updateCenter", "Version.json")));
        }

        [Fact]
        public async Task J4_answers_installed_after_install()
        {
            await mApi.InstallAsync();

            Assert.True(await mApi.Client.GetFromJsonAsync<bool>("/api/App/doCheckIfAppInstalled"));
        }

        [Fact]
        public async Task J3_points_a_second_start_at_the_core_database()
        {
            await mApi.InstallAsync();
            using ApiProcess second = await ApiProcess.StartAsync();
            // The second process starts unconfigured even though the core database exists. It
            // reports installed only after the same SQL settings are posted to it.
            Assert.False(await second.Client.GetFromJsonAsync<bool>("/api/App/doCheckIfAppInstalled"));

            var response = await second.Client.PostAsJsonAsync("/api/App/doConfigureAppAction_App", mApi.SqlConfig);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(await second.Client.GetFromJsonAsync<bool>("/api/App/doCheckIfAppInstalled"));
            string connectionFile = Assert.Single(Directory.GetFiles(second.WorkDir, "*.ini"));
            // Configuring writes exactly one .ini file in the process's working directory, and
            // that file names the core database.
            Assert.Contains("ABS_NORSATEC_COREDB", File.ReadAllText(connectionFile));
        }

        [Fact]
        public async Task G1_refuses_a_gated_route_before_install_with_its_own_error_code()
        {
            using ApiProcess fresh = await ApiProcess.StartAsync();

            var response = await fresh.Client.GetAsync("/api/Licence/doGetInstalledAppsAction_Licence");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            // The 400 alone is not enough; the body's StatusCode of 20003 tells this refusal apart
            // from other bad requests.
            Assert.Equal(20003, (int)JObject.Parse(await response.Content.ReadAsStringAsync())["StatusCode"]);
        }
    }
}
