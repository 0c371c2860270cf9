/*
 * Exercises the admin API's settings and licence routes end to end, signed in as the
 * administrator, and checks both the JSON answers and the rows left in the core database. Every
 * request goes through SendAsync, which first puts an app row back into ABS_APPS unless the
 * mWithoutAppRows flag is set. WithoutAppRowsAsync sets that flag and empties ABS_APPS around its
 * callback, then restores one app row, so a test can switch between the installed and
 * not-installed states without leaving the empty one behind. ExecuteAsync and ScalarAsync run SQL
 * directly, to prepare rows and to read back what the API stored.
 */
using System.Data.SqlClient;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using cadmin_api.StartupInfos;
using melvatra.Common.Models;
using melvatra.Common.Utils.string_cipher;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace cadmin.Tests
{
    /// <summary>
    /// Binds the collection name to ApiFixture, so xUnit builds one fixture for every class in this
    /// collection and runs those tests one after another, never in parallel with each other.
    /// </summary>
    [CollectionDefinition("params-licence")]
    public class ParamsLicenceCollection : ICollectionFixture<ApiFixture> { }

    /// J16–J30 on a program of their own (their settings, password and app rows stay out of the
    /// other tests' way). Gate G2 keeps its first answer for the process, so every gated call is
    /// made with an ABS_APPS row present; the calls that need no row (J16, J25, J26, J29: an
    /// installed app's licence is refused by the keygen stand-in) are all on G2's allow-list.
    /// J23 sends through the SMTP server .ci/run starts (CADMIN_SMTP_PORT, CADMIN_MAILDIR).
    [Collection("params-licence")]
    public class ParamsLicenceJobsTests
    {
        private const string Params = "/api/Params/";
        private const string Licence = "/api/Licence/";
        /// <summary>
        /// Fixed image bytes used as the uploaded logo; J17 and J18 compare the served data URL and
        /// the stored file with them byte for byte.
        /// </summary>
        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        private readonly ApiFixture mFixture;
        /// <summary>
        /// True only while WithoutAppRowsAsync runs its callback; SendAsync reads it to decide
        /// whether to add the app row again.
        /// </summary>
        private bool mWithoutAppRows;

        public ParamsLicenceJobsTests(ApiFixture _fixture)
        {
            mFixture = _fixture;
        }

        [Fact]
        public async Task J16_returns_the_settings_the_administrator_and_the_installed_apps()
        {
            // GetParamsAsync reads inside WithoutAppRowsAsync, so this answer is the one given
            // with no app row, hence the empty app list and no licence.
            StartupInfos_Params infos = await GetParamsAsync();

            Assert.False(string.IsNullOrEmpty(infos.mParams.NOM_SOCIETE));
            // The startup answer leaves out the installation directory, even though the settings
            // row stores one (see the create call below).
            Assert.Null(infos.mParams.INSTALLATION_DIR);
            Assert.Equal("norsatecAdmin", infos.mAdminUsername);
            Assert.Empty(infos.mInstalledApps);
            Assert.False(infos.mAtLeastOneLicenceInstalled);

            // An installed app whose licence cannot be read refuses the whole answer.
            Assert.False((await SendAsync(HttpMethod.Get, Params + "doGetStartupInfosAction_Params", null)).IsSuccessStatusCode);

            // Before the settings row exists, the page answers without settings; the row is then
            // created again by the install's own DAO call, which returns the stored ID.
            await ExecuteAsync("DELETE FROM [ABS_PARAMS]");
            // Declared outside the try so the row returned by the finally block can still be
            // compared afterwards.
            Model_Params created = null;
            try
            {
                Assert.Null((await GetParamsAsync()).mParams);
            }
            finally
            {
                // Runs in finally so the settings row is recreated even when the assertion above
                // fails; otherwise every later test would read settings that are gone.
                created = mFixture.UnitOfWork().ParamsDao.runQuery_doCreateParams(new Model_Params { NOM_SOCIETE = "Société Test", INSTALLATION_DIR = mFixture.InstallationDir, LOGO = "default_logo.png", CONSOLE_VERSION = "2.6.4" });
            }
            Assert.Equal(await ScalarAsync<string>("SELECT [ID] FROM [ABS_PARAMS]"), created.ID);
        }

        [Fact]
        public async Task J17_returns_the_saved_logo()
        {
            Assert.Equal(HttpStatusCode.OK, (await UploadAsync(Params + "doSaveLogoSocieteAction_Params", Png, "logo.png")).StatusCode);

            HttpResponseMessage response = await SendAsync(HttpMethod.Get, Params + "doGetLogoSocieteAction_Params", null);

            // The logo comes back as a PNG data URL: the prefix followed by the base64 of exactly
            // the uploaded bytes.
            Assert.Equal("data:image/png;base64," + Convert.ToBase64String(Png), await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task J18_saves_a_png_logo_and_refuses_another_format()
        {
            HttpResponseMessage response = await UploadAsync(Params + "doSaveLogoSocieteAction_Params", Png, "logo.png");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The upload lands in the Uploads folder under the installation directory, keeping the
            // file name it was sent with.
            Assert.Equal(Png, File.ReadAllBytes(Path.Combine(mFixture.InstallationDir, "Uploads", "logo.png")));
            // The bytes are the same as in the accepted upload and only the name differs, so the
            // refusal is decided by the file name's extension.
            Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(Params + "doSaveLogoSocieteAction_Params", Png, "logo.gif")).StatusCode);
        }

        [Fact]
        public async Task J19_saves_the_company_details()
        {
            await PostOkAsync(Params + "doSaveParamsSocieteAction_Params", new { EMAIL_SOCIETE = "contact@societe.test", ADRESSE_GEOGRAPHIQUE = "1 rue du Test", TELEPHONE_SOCIETE = "0102030405" });

            Model_Params saved = (await GetParamsAsync()).mParams;
            Assert.Equal("contact@societe.test", saved.EMAIL_SOCIETE);
            Assert.Equal("1 rue du Test", saved.ADRESSE_GEOGRAPHIQUE);
            // The request field is TELEPHONE_SOCIETE, but the read-back model exposes the value as
            // TELEPHONE.
            Assert.Equal("0102030405", saved.TELEPHONE);
        }

        [Fact]
        public async Task J20_refuses_a_wrong_current_password_and_changes_it_with_the_right_one()
        {
            // Both passwords are encrypted with ApiFixture.Encrypt before sending, as the security
            // route expects.
            HttpResponseMessage refused = await ChangePasswordAsync("Wrong#2024", "Changed#2024");
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("L'ancien mot de passe saisie ne correspond pas.", await refused.Content.ReadAsStringAsync());

            Assert.True((await ChangePasswordAsync(ApiFixture.AdminPassword, "Changed#2024")).IsSuccessStatusCode);
            try
            {
                // Logs in directly through the client with the new credentials, proving the change
                // took effect on the login route itself.
                HttpResponseMessage login = await mFixture.Client.PostAsync("/api/Auth/Login", Json(new { UserName = ApiFixture.Encrypt("norsatecAdmin"), Password = ApiFixture.Encrypt("Changed#2024") }));
                Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            }
            finally
            {
                // Restores the fixture's administrator password even on failure; later tests sign
                // in with it.
                await ChangePasswordAsync("Changed#2024", ApiFixture.AdminPassword);
            }
        }

        [Fact]
        public async Task J21_saves_the_smtp_settings_without_showing_the_password()
        {
            await PostOkAsync(Params + "doSaveParamsEmailAction_Params", new { SMTP_HOST = "smtp.societe.test", SMTP_PORT = 587, SMTP_USERNAME = "mailer", SMTP_PASSWORD = ApiFixture.Encrypt("Smtp#2024"), EMAIL_NOTIFICATION = "notif@societe.test" });

            Model_Params saved = (await GetParamsAsync()).mParams;
            Assert.Equal("smtp.societe.test", saved.SMTP_HOST);
            Assert.Equal(587, saved.SMTP_PORT);
            Assert.Equal("mailer", saved.SMTP_USERNAME);
            Assert.Equal("notif@societe.test", saved.EMAIL_NOTIFICATION);
            // The read-back never carries the SMTP password, even though one was just stored.
            Assert.Null(saved.SMTP_PASSWORD);

            // Saved again with the password left empty (the API never shows it): the stored one stays.
            await PostOkAsync(Params + "doSaveParamsEmailAction_Params", new { SMTP_HOST = "smtp.societe.test", SMTP_PORT = 587, SMTP_USERNAME = "mailer", SMTP_PASSWORD = "", EMAIL_NOTIFICATION = "notif@societe.test" });
            // Reads the column directly and decrypts it with the same cipher the tests use for
            // encryption; getting the first password back shows that the empty value did not
            // overwrite it.
            Assert.Equal("Smtp#2024", new cclStringCipherUtils().Decrypt(await ScalarAsync<string>("SELECT [SMTP_PASSWORD] FROM [ABS_PARAMS]")));
        }

        [Fact]
        public async Task J22_saves_the_editrace_settings()
        {
            await PostOkAsync(Params + "doSaveParamsEditraceAction_Params", new { FREQUENCE_VERIFICATION_TRIGGERS = 15, NOTIFICATION_EMAILS = new[] { "a@societe.test", "b@societe.test" }, REACTIVATION_AUTO_TRIGGERS = true });

            Model_Params saved = (await GetParamsAsync()).mParams;
            Assert.Equal(15, saved.FREQUENCE_VERIFICATION_TRIGGERS);
            // The notification addresses round-trip as a list, in the order they were sent.
            Assert.Equal(new[] { "a@societe.test", "b@societe.test" }, saved.NOTIFICATION_EMAILS);
            Assert.True(saved.REACTIVATION_AUTO_TRIGGERS);
        }

        [Fact]
        public async Task J23_sends_a_test_email_with_the_company_name_and_fails_on_a_closed_port()
        {
            // A unique recipient lets the message be picked out among any others already in the
            // mail directory.
            string to = $"j23-{Guid.NewGuid():N}@societe.test";
            // Port 2525 and the directory below are used when the CI variables are not set.
            int port = int.Parse(Environment.GetEnvironmentVariable("CADMIN_SMTP_PORT") ?? "2525");
            string mailDir = Path.Combine(Environment.GetEnvironmentVariable("CADMIN_MAILDIR") ?? "/tmp/cadmin-mail", "new");
            // Points the SMTP settings at the local server; no username or password is sent in
            // this request.
            await PostOkAsync(Params + "doSaveParamsEmailAction_Params", new { SMTP_HOST = "127.0.0.1", SMTP_PORT = port, EMAIL_NOTIFICATION = to });

            Assert.True((await SendAsync(HttpMethod.Post, Params + "doTestSMTPConfigAction_Params", null)).IsSuccessStatusCode);

            string message = null;
            // Delivery to the mail directory is not finished when the HTTP answer returns, so this
            // polls up to 50 times, waiting 100 ms after each miss, about 5 seconds in all.
            for (int i = 0; i < 50 && message == null; i++, await Task.Delay(100))
                message = Directory.GetFiles(mailDir).Select(File.ReadAllText).FirstOrDefault(m => m.Contains(to));
            Assert.NotNull(message);
            Assert.Contains("Content-Transfer-Encoding: base64", message);
            // Splits the headers from the body at the first blank line, strips the line breaks
            // that wrap the base64, and decodes the result as UTF-8.
            string body = Encoding.UTF8.GetString(Convert.FromBase64String(message.Split("\n\n", 2)[1].Replace("\n", "")));
            // The company name is compared in its HTML-encoded form, the form it takes inside the
            // message body.
            Assert.Contains(WebUtility.HtmlEncode(await ScalarAsync<string>("SELECT [NOM_SOCIETE] FROM [ABS_PARAMS]")), body);

            // Switches to a port from ApiFixture.FreePort, on which the test expects nothing to
            // listen, so the send must fail.
            await PostOkAsync(Params + "doSaveParamsEmailAction_Params", new { SMTP_HOST = "127.0.0.1", SMTP_PORT = ApiFixture.FreePort(), EMAIL_NOTIFICATION = to });
            HttpResponseMessage failed = await SendAsync(HttpMethod.Post, Params + "doTestSMTPConfigAction_Params", null);
            Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
            // A failed send answers 400 with a JSON object whose Message field is not empty.
            Assert.False(string.IsNullOrEmpty((string)JObject.Parse(await failed.Content.ReadAsStringAsync())["Message"]));
        }

        [Fact]
        public async Task J24_saves_the_administrator_email()
        {
            await PostOkAsync(Params + "doSaveAdminEmailAction_Params", new { EMAIL = "admin@societe.test" });

            Assert.Equal("admin@societe.test", (await GetParamsAsync()).mAdminEmail);
            // A value that is not an email address is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Post, Params + "doSaveAdminEmailAction_Params", new { EMAIL = "not-an-email" })).StatusCode);
        }

        [Fact]
        public async Task J25_saves_the_company_name_until_an_app_is_installed()
        {
            await WithoutAppRowsAsync(async () =>
            {
                await PostOkAsync(Params + "doSaveCompanyNameAction_Params", new { COMPANY_NAME = "Societe J25" });
                Assert.Equal("Societe J25", (await GetParamsAsync()).mParams.NOM_SOCIETE);
            });

            // Outside WithoutAppRowsAsync, SendAsync has put an app row back, so the rename is
            // refused and the database keeps the name saved above.
            HttpResponseMessage refused = await SendAsync(HttpMethod.Post, Params + "doSaveCompanyNameAction_Params", new { COMPANY_NAME = "Societe refusee" });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("Societe J25", await ScalarAsync<string>("SELECT [NOM_SOCIETE] FROM [ABS_PARAMS]"));
        }

        [Fact]
        public async Task J26_lists_the_apps_of_the_local_repository_and_refuses_an_unreadable_installed_licence()
        {
            await WithoutAppRowsAsync(async () =>
            {
                HttpResponseMessage response = await SendAsync(HttpMethod.Get, Licence + "doGetStartupInfosAction_Licence", null);
                // With ABS_APPS empty, the list comes from the local repository and holds exactly
                // one app.
                Model_App app = Assert.Single((await ReadAsync<StartupInfos_Licence>(response)).mInstalledApps);
                Assert.Equal(NORSATEC_APPLICATION_ID.EDITRACE, app.APP_ID);
                Assert.Equal("EdiTrace", app.APP_NAME);
                Assert.Equal("1.0.0", app.APP_VERSION);
            });

            // Once the app row is back, the same route fails.
            Assert.False((await SendAsync(HttpMethod.Get, Licence + "doGetStartupInfosAction_Licence", null)).IsSuccessStatusCode);
        }

        [Fact]
        public async Task J27_refuses_the_key_of_a_lic_file_and_any_other_extension()
        {
            // The .lic extension is accepted as a file type, so this refusal comes from the key
            // check, not from the extension.
            HttpResponseMessage refused = await UploadAsync(Licence + "doCheckLicenceAction_Licence", Encoding.UTF8.GetBytes("NOT-A-KEY"), "licence.lic");
            Assert.False(refused.IsSuccessStatusCode);
            Assert.Contains("Clé de licence refusée", await refused.Content.ReadAsStringAsync());
            // A refused key leaves no copy of the file in Uploads.
            Assert.False(File.Exists(Path.Combine(mFixture.InstallationDir, "Uploads", "licence.lic")));

            HttpResponseMessage wrongFile = await UploadAsync(Licence + "doCheckLicenceAction_Licence", Encoding.UTF8.GetBytes("NOT-A-KEY"), "licence.txt");
            Assert.Equal(HttpStatusCode.BadRequest, wrongFile.StatusCode);
            // Any other extension is refused with 400 before the key is read, with a message
            // saying the extension is not allowed.
            Assert.Contains("n'est pas autorisée", await wrongFile.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task J28_refuses_to_install_a_licence_whose_key_cannot_be_read()
        {
            await WithoutAppRowsAsync(async () =>
            {
                HttpResponseMessage refused = await UploadAsync(Licence + "doInstallLicenceAction_Licence", Encoding.UTF8.GetBytes("NOT-A-KEY"), "licence.lic");
                Assert.False(refused.IsSuccessStatusCode);
                Assert.Contains("Clé de licence refusée", await refused.Content.ReadAsStringAsync());
                Assert.Equal(HttpStatusCode.BadRequest, (await UploadAsync(Licence + "doInstallLicenceAction_Licence", Encoding.UTF8.GetBytes("NOT-A-KEY"), "licence.txt")).StatusCode);
                // Neither refused install left a row behind.
                Assert.Equal(0, await ScalarAsync<int>("SELECT COUNT(*) FROM [ABS_APPS]"));

                // Behind the key, the install stores the app row and keeps its ID on the model.
                Model_App created = mFixture.UnitOfWork().AppDao.runQuery_doCreateAppAction(new Model_App { APP_ID = NORSATEC_APPLICATION_ID.EDITRACE, APP_NAME = "EdiTrace", APP_LICENCE_KEY = "NOT-A-KEY", DATE_INSTALLATION = DateTime.Now });
                Assert.Equal(await ScalarAsync<string>("SELECT [ID] FROM [ABS_APPS]"), created.ID);
            });
        }

        [Fact]
        public async Task J29_lists_the_installed_apps()
        {
            // With ABS_APPS empty, the installed-apps route answers with an empty JSON list.
            await WithoutAppRowsAsync(async () =>
                Assert.Empty(await ReadAsync<List<Model_App>>(await SendAsync(HttpMethod.Get, Licence + "doGetInstalledAppsAction_Licence", null))));

            // After the app row is restored, the route no longer succeeds.
            Assert.False((await SendAsync(HttpMethod.Get, Licence + "doGetInstalledAppsAction_Licence", null)).IsSuccessStatusCode);
        }

        [Fact]
        public async Task J30_uninstalls_an_app_without_key_and_refuses_one_whose_key_cannot_be_read()
        {
            await WithoutAppRowsAsync(async () =>
            {
                // An app row with no licence key, plus an alias row for the same app ID, which
                // uninstalling must remove too.
                await ExecuteAsync("INSERT INTO [ABS_APPS] ([ID], [APP_ID], [APP_NAME], [DATE_INSTALLATION]) VALUES (LOWER(NEWID()), 3, 'EdiTrace', GETDATE())");
                await ExecuteAsync("INSERT INTO [ABS_ALIAS] ([GUID], [NOM_BASE], [APP_ID], [DATE_CREATION]) VALUES (LOWER(NEWID()), 'Base 1', 3, GETDATE())");

                await PostOkAsync(Licence + "doUninstallAppAction_Licence", new { APP_ID = NORSATEC_APPLICATION_ID.EDITRACE });

                Assert.Equal(0, await ScalarAsync<int>("SELECT COUNT(*) FROM [ABS_APPS] WHERE [APP_ID] = 3"));
                // The uninstall removed the alias rows of the app as well as its app row.
                Assert.Equal(0, await ScalarAsync<int>("SELECT COUNT(*) FROM [ABS_ALIAS] WHERE [APP_ID] = 3"));

                // This time the row stores a key, encrypted the way stored keys are kept, that the
                // licence check refuses.
                await ExecuteAsync("INSERT INTO [ABS_APPS] ([ID], [APP_ID], [APP_NAME], [APP_LICENCE_KEY], [DATE_INSTALLATION]) VALUES (LOWER(NEWID()), 3, 'EdiTrace', @KEY, GETDATE())",
                    new cclStringCipherUtils().Encrypt("NOT-A-KEY"));

                HttpResponseMessage refused = await SendAsync(HttpMethod.Post, Licence + "doUninstallAppAction_Licence", new { APP_ID = NORSATEC_APPLICATION_ID.EDITRACE });
                Assert.Contains("Clé de licence refusée", await refused.Content.ReadAsStringAsync());
                // The refusal leaves the app row in place.
                Assert.Equal(1, await ScalarAsync<int>("SELECT COUNT(*) FROM [ABS_APPS] WHERE [APP_ID] = 3"));
            });
        }

        /// <summary>
        /// Every settings read runs inside WithoutAppRowsAsync, so it also empties ABS_APPS and
        /// then restores an app row; the caller gets null only if the status check fails first.
        /// </summary>
        private async Task<StartupInfos_Params> GetParamsAsync()
        {
            StartupInfos_Params infos = null;
            await WithoutAppRowsAsync(async () =>
            {
                HttpResponseMessage response = await SendAsync(HttpMethod.Get, Params + "doGetStartupInfosAction_Params", null);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                infos = await ReadAsync<StartupInfos_Params>(response);
            });
            return infos;
        }

        private async Task<HttpResponseMessage> ChangePasswordAsync(string _current, string _new)
        {
            return await SendAsync(HttpMethod.Post, Params + "doSaveParamsSecurityAction_Params",
                new { OLD_PASSWORD = ApiFixture.Encrypt(_current), NEW_PASSWORD = ApiFixture.Encrypt(_new), CONFIRM_PASSWORD = ApiFixture.Encrypt(_new) });
        }

        private async Task PostOkAsync(string _path, object _body)
        {
            HttpResponseMessage response = await SendAsync(HttpMethod.Post, _path, _body);
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        }

        /// Only G2's allow-listed routes are called inside: without the row, a gated call could
        /// leave "no app installed" in G2's cache.
        private async Task WithoutAppRowsAsync(Func<Task> _action)
        {
            // The fixture's install step runs before ABS_APPS is emptied.
            await mFixture.InstallAsync();
            await ExecuteAsync("DELETE FROM [ABS_APPS]");
            // Set only after the delete, so the callback's SendAsync calls do not add the row
            // again.
            mWithoutAppRows = true;
            try
            {
                await _action();
            }
            finally
            {
                // Cleared before the cleanup, so that a failing callback still leaves SendAsync
                // adding rows again.
                mWithoutAppRows = false;
                // Deletes again before restoring, so rows the callback inserted (as in J28 and
                // J30) don't remain next to the restored one.
                await ExecuteAsync("DELETE FROM [ABS_APPS]");
                await mFixture.AddAppRowAsync();
            }
        }

        private async Task ExecuteAsync(string _sql, string _key = null)
        {
            using SqlConnection connection = new SqlConnection(mFixture.CoreConnectionString);
            await connection.OpenAsync();
            SqlCommand command = new SqlCommand(_sql, connection);
            if (_key != null)
                command.Parameters.AddWithValue("@KEY", _key);
            await command.ExecuteNonQueryAsync();
        }

        private async Task<T> ScalarAsync<T>(string _sql)
        {
            using SqlConnection connection = new SqlConnection(mFixture.CoreConnectionString);
            await connection.OpenAsync();
            // Casts the first column of the first row straight to T, so T must match the column
            // type: int for COUNT(*), string for the ID and text columns.
            return (T)await new SqlCommand(_sql, connection).ExecuteScalarAsync();
        }

        private Task<HttpResponseMessage> UploadAsync(string _path, byte[] _content, string _fileName)
        {
            // Sends the bytes as the multipart field "file", under the given file name; the routes
            // judge the extension from that name.
            return SendAsync(HttpMethod.Post, _path, new MultipartFormDataContent { { new ByteArrayContent(_content), "file", _fileName } });
        }

        /// Signed in as the administrator, with an app row (gate G2) unless inside WithoutAppRowsAsync.
        private async Task<HttpResponseMessage> SendAsync(HttpMethod _method, string _path, object _body)
        {
            // Adds the app row before every call outside WithoutAppRowsAsync, so gated routes
            // always see an installed app.
            if (!mWithoutAppRows)
                await mFixture.AddAppRowAsync();
            HttpRequestMessage request = new HttpRequestMessage(_method, _path);
            // HttpContent such as the multipart upload is sent as is, any other object is
            // serialized to JSON, and null sends no body.
            request.Content = _body as HttpContent ?? (_body != null ? Json(_body) : null);
            // Each request carries a bearer token obtained from the fixture's login.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await mFixture.LoginAsync());
            return await mFixture.Client.SendAsync(request);
        }

        private static StringContent Json(object _body)
        {
            // Newtonsoft keeps the anonymous types' property names as written, so the API receives
            // fields such as SMTP_PORT unchanged.
            return new StringContent(JsonConvert.SerializeObject(_body), Encoding.UTF8, "application/json");
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage _response)
        {
            // Deserializes the body with Newtonsoft, whatever the status code of the answer.
            return JsonConvert.DeserializeObject<T>(await _response.Content.ReadAsStringAsync());
        }
    }
}
