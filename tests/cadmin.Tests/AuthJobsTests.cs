/*
 * Drives the sign-in and user-management endpoints of the running API over HTTP and checks their
 * answers, reading or writing the core database with SQL where a case needs set-up or its effect
 * must be confirmed. All tests share one ApiFixture through the "api" collection, so the
 * installation, the fixture's cached administrator token and the database rows carry over from
 * test to test. Tests that alter shared state, such as the administrator's password or the
 * ABS_APPS rows, restore it in a finally block. Requests go through SendAsync, which sends the
 * body as JSON and adds a bearer token when one is given, and ReadAsync turns each answer back
 * into a model.
 */
using System.Data.SqlClient;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using cadmin_api.Models;
using cadmin_api.StartupInfos;
using melvatra.Common.Models;
using Microsoft.AspNetCore.Identity;
using Newtonsoft.Json;
using Xunit;

namespace cadmin.Tests
{
    /// J6–J15 on the running program: the administrator signs in with RSA-encrypted credentials and
    /// manages users. J12–J15 pass gate G2 with an ABS_APPS row the test writes itself (no key).
    [Collection("api")]
    public class AuthJobsTests
    {
        /// <summary>
        /// Shared fixture that xUnit hands to every class in the "api" collection, so the API
        /// process and SQL server are started only once.
        /// </summary>
        private readonly ApiFixture mFixture;

        public AuthJobsTests(ApiFixture _fixture)
        {
            mFixture = _fixture;
        }

        [Fact]
        public async Task J6_sets_the_XSRF_TOKEN_cookie()
        {
            HttpResponseMessage response = await mFixture.Client.PostAsync("/api/Auth/GenerateXsrfToken", null);

            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            // The cookie must be longer than "XSRF-TOKEN=;" (12 characters), so a cookie with an
            // empty value fails the check.
            Assert.Contains(response.Headers.GetValues("Set-Cookie"), cookie => cookie.StartsWith("XSRF-TOKEN=") && cookie.Length > "XSRF-TOKEN=;".Length);
        }

        [Fact]
        public async Task J7_signs_the_administrator_in_and_refuses_a_wrong_password()
        {
            // SignInAsync signs in afresh instead of reusing the fixture's cached token, so this
            // test gets its own refresh token.
            Model_AuthenticatedAccess access = await SignInAsync();
            Assert.Equal("norsatecAdmin", access.User.UserName);
            Assert.False(string.IsNullOrEmpty(access.AccessToken));
            Assert.False(string.IsNullOrEmpty(access.RefreshToken));

            // The wrong password is encrypted in the same way as the right one, so the 401 answers
            // the password itself and not its encoding.
            HttpResponseMessage refused = await PostLoginAsync("norsatecAdmin", "Wrong#2024");
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        }

        [Fact]
        public async Task J8_returns_the_user_of_the_token()
        {
            // Reuses the fixture's cached token; the same request sent without a token must then
            // get 401.
            HttpResponseMessage response = await SendAsync(HttpMethod.Get, "/api/Auth/GetUserByToken", null, await mFixture.LoginAsync());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("norsatecAdmin", (await ReadAsync<Model_User>(response)).UserName);
            Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, "/api/Auth/GetUserByToken", null, null)).StatusCode);
        }

        [Fact]
        public async Task J9_renews_the_refresh_token()
        {
            Model_AuthenticatedAccess access = await SignInAsync();
            // Signed with the API's own Jwt settings but already expired, so the refresh endpoint
            // sees the pair a client holds once its session has run out.
            string expired = ApiFixture.ExpiredAccessToken("norsatecAdmin");

            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "/api/Auth/RefreshToken", new { AccessToken = expired, access.RefreshToken }, access.AccessToken);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Model_AuthenticatedAccess renewed = await ReadAsync<Model_AuthenticatedAccess>(response);
            Assert.False(string.IsNullOrEmpty(renewed.RefreshToken));
            // Renewal must issue a new refresh token and an access token that GetUserByToken
            // accepts.
            Assert.NotEqual(access.RefreshToken, renewed.RefreshToken);
            Assert.NotEqual(expired, renewed.AccessToken);
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, "/api/Auth/GetUserByToken", null, renewed.AccessToken)).StatusCode);
        }

        [Fact]
        public async Task J10_revokes_the_refresh_token_which_then_cannot_renew()
        {
            Model_AuthenticatedAccess access = await SignInAsync();

            // No body is sent, only the bearer token of this sign-in; RefreshAsync afterwards
            // pairs that access token with the revoked refresh token and must get 401.
            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "/api/Auth/RevokeToken", null, access.AccessToken);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await RefreshAsync(access)).StatusCode);
        }

        [Fact]
        public async Task J11_changes_an_expired_password_and_refuses_a_wrong_current_one()
        {
            string token = await mFixture.LoginAsync();
            // Sets the expired flag directly in ABS_USERS; the end of the test checks that a
            // successful renewal clears it back to 0.
            await ExecuteAsync("UPDATE [ABS_USERS] SET [IsPasswordExpired] = 1 WHERE [UserName] = 'norsatecAdmin'");

            HttpResponseMessage refused = await RenewPasswordAsync(token, "Wrong#2024", "Renewed#2024");
            // A wrong current password must be refused with 400 and the French message, before any
            // change is made.
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("L'ancien mot de passe saisie ne correspond pas.", await refused.Content.ReadAsStringAsync());

            // The finally block renews back to AdminPassword, because every later sign-in in the
            // collection uses that password.
            try
            {
                Assert.Equal(HttpStatusCode.NoContent, (await RenewPasswordAsync(token, ApiFixture.AdminPassword, "Renewed#2024")).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await PostLoginAsync("norsatecAdmin", "Renewed#2024")).StatusCode);
                Model_User user = await ReadAsync<Model_User>(await SendAsync(HttpMethod.Get, "/api/Auth/GetUserByToken", null, token));
                Assert.Equal(0, user.IsPasswordExpired);
            }
            finally
            {
                // If the change above did not happen, this call has the wrong current password and
                // changes nothing.
                await RenewPasswordAsync(token, "Renewed#2024", ApiFixture.AdminPassword);
            }
        }

        [Fact]
        public async Task J12_lists_the_permissions_of_installed_apps()
        {
            await mFixture.InstallAsync();
            // Empties ABS_APPS so that AddAppRowAsync, which inserts only into an empty table,
            // writes exactly one row without a licence key.
            await ExecuteAsync("DELETE FROM [ABS_APPS]");
            await mFixture.AddAppRowAsync();
            string token = await mFixture.LoginAsync();

            // The test's app row has no licence key: refused, as every licence that cannot be read.
            HttpResponseMessage refused = await SendAsync(HttpMethod.Get, "/api/Users/doGetStartupInfosAction_Users", null, token);
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("Licence invalide", await refused.Content.ReadAsStringAsync());

            // Gate G2 keeps its answer in cache, so without the row no application is installed.
            await ExecuteAsync("DELETE FROM [ABS_APPS]");
            // The row is put back in any case, so the later tests find ABS_APPS as AddAppRowAsync
            // leaves it.
            try
            {
                HttpResponseMessage response = await SendAsync(HttpMethod.Get, "/api/Users/doGetStartupInfosAction_Users", null, token);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                StartupInfos_User startupInfos = await ReadAsync<StartupInfos_User>(response);
                // With no installed application the permission list is empty, while the user list
                // still holds the administrator.
                Assert.Empty(startupInfos.mPermissions);
                Assert.Contains(startupInfos.mUsers, user => user.UserName == "norsatecAdmin");
            }
            finally
            {
                await mFixture.AddAppRowAsync();
            }
        }

        [Fact]
        public async Task J13_creates_then_updates_a_user()
        {
            // A new user is sent without an Id and with an RSA-encrypted password; the answer
            // carries the generated Id.
            Model_User created = await SaveUserAsync(new { UserName = "j13user", FirstName = "Jean", Email = "j13@example.com", Password = ApiFixture.Encrypt("User#2024a"), AccountEnabled = true, CODES_PERMISSIONS = new[] { "CODE_A" } });
            Assert.False(string.IsNullOrEmpty(created.Id));

            // Same Id with an empty password and a new first name; the check below shows the first
            // name changed and the stored hash still matches the first password.
            Model_User updated = await SaveUserAsync(new { created.Id, UserName = "j13user", FirstName = "Jeanne", Email = "j13@example.com", Password = "", AccountEnabled = true, CODES_PERMISSIONS = new[] { "CODE_A" } });
            Assert.Equal(created.Id, updated.Id);

            using SqlConnection connection = new SqlConnection(mFixture.CoreConnectionString);
            connection.Open();
            using SqlCommand command = new SqlCommand("SELECT [FirstName], [PasswordHash] FROM [ABS_USERS] WHERE [Id] = @Id", connection);
            command.Parameters.AddWithValue("@Id", created.Id);
            using SqlDataReader reader = command.ExecuteReader();
            Assert.True(reader.Read());
            Assert.Equal("Jeanne", reader.GetString(0));
            // The stored value is an ASP.NET Core Identity hash, so it is checked with
            // PasswordHasher rather than compared as text.
            Assert.Equal(PasswordVerificationResult.Success, new PasswordHasher<Model_User>().VerifyHashedPassword(new Model_User(), reader.GetString(1), "User#2024a"));
        }

        [Fact]
        public async Task J14_deletes_a_user()
        {
            // Created through SaveUserAsync, so the app row and a signed-in token exist before the
            // delete.
            Model_User created = await SaveUserAsync(new { UserName = "j14user", Password = ApiFixture.Encrypt("User#2024a"), AccountEnabled = true });

            HttpResponseMessage response = await SendAsync(HttpMethod.Post, $"/api/Users/doDeleteUserAction_Users/{created.Id}", null, await mFixture.LoginAsync());

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using SqlConnection connection = new SqlConnection(mFixture.CoreConnectionString);
            connection.Open();
            using SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM [ABS_USERS] WHERE [Id] = @Id", connection);
            command.Parameters.AddWithValue("@Id", created.Id);
            // A count of 0 shows the row is removed from ABS_USERS.
            Assert.Equal(0, (int)command.ExecuteScalar());
        }

        [Fact]
        public async Task J15_lists_the_sessions_after_a_sign_in()
        {
            await mFixture.AddAppRowAsync();
            // Signing in afresh stores a current token row for the administrator before the
            // expired one is added.
            Model_AuthenticatedAccess access = await SignInAsync();
            // An older, expired token of the same user and application, stored after the sign-in's.
            using (SqlConnection connection = new SqlConnection(mFixture.CoreConnectionString))
            {
                connection.Open();
                using SqlCommand command = new SqlCommand("INSERT INTO [ABS_USERS_TOKEN] ([ID], [USER_ID], [USER_TOKEN], [APP_ID], [DATE_CREATION], [DATE_EXPIRATION]) SELECT LOWER(NEWID()), [Id], 'old', @APP_ID, '2020-01-01', '2020-01-08' FROM [ABS_USERS] WHERE [UserName] = 'norsatecAdmin'", connection);
                // APP_ID is stored as the enum's integer value, the same application the assertion
                // filters on.
                command.Parameters.AddWithValue("@APP_ID", (int)NORSATEC_APPLICATION_ID.NORSATEC_BACK_ID);
                command.ExecuteNonQuery();
            }

            HttpResponseMessage response = await SendAsync(HttpMethod.Get, "/api/UsersConnections/doGetUsersSessionsAction_UserConnection", null, access.AccessToken);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            List<Model_UserSession> sessions = await ReadAsync<List<Model_UserSession>>(response);
            // At least one administrator session of that application must be active even though an
            // expired token row was stored after the sign-in's.
            Assert.Contains(sessions, session => session.UserName == "norsatecAdmin" && session.APP_ID == NORSATEC_APPLICATION_ID.NORSATEC_BACK_ID && session.SESSION_STATUS);
        }

        private async Task<Model_AuthenticatedAccess> SignInAsync()
        {
            // Each fresh sign-in must succeed with 200 before its answer is read as a
            // Model_AuthenticatedAccess.
            HttpResponseMessage response = await PostLoginAsync("norsatecAdmin", ApiFixture.AdminPassword);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await ReadAsync<Model_AuthenticatedAccess>(response);
        }

        private async Task<HttpResponseMessage> PostLoginAsync(string _userName, string _password)
        {
            // The install is ensured first, because sign-in needs the core database and the seeded
            // administrator.
            await mFixture.InstallAsync();
            return await SendAsync(HttpMethod.Post, "/api/Auth/Login", new { UserName = ApiFixture.Encrypt(_userName), Password = ApiFixture.Encrypt(_password) }, null);
        }

        private async Task<HttpResponseMessage> RefreshAsync(Model_AuthenticatedAccess _access)
        {
            // The access token goes both in the body, beside the refresh token, and in the
            // Authorization header.
            return await SendAsync(HttpMethod.Post, "/api/Auth/RefreshToken", new { _access.AccessToken, _access.RefreshToken }, _access.AccessToken);
        }

        private Task<HttpResponseMessage> RenewPasswordAsync(string _token, string _current, string _new)
        {
            // The new password and its confirmation are encrypted separately, each as its own
            // Base64 string.
            return SendAsync(HttpMethod.Post, "/api/Auth/RenewExpiredPassword",
                new { CurrentPassword = ApiFixture.Encrypt(_current), NewPassword = ApiFixture.Encrypt(_new), ConfirmPassword = ApiFixture.Encrypt(_new) }, _token);
        }

        private async Task<Model_User> SaveUserAsync(object _user)
        {
            // Ensures an ABS_APPS row first, which the class comment names as what gate G2 needs.
            await mFixture.AddAppRowAsync();
            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "/api/Users/doSaveUserAction_Users", _user, await mFixture.LoginAsync());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await ReadAsync<Model_User>(response);
        }

        /// <summary>
        /// Runs one statement on the core database outside the API, for set-up and clean-up.
        /// </summary>
        private async Task ExecuteAsync(string _sql)
        {
            using SqlConnection connection = new SqlConnection(mFixture.CoreConnectionString);
            await connection.OpenAsync();
            await new SqlCommand(_sql, connection).ExecuteNonQueryAsync();
        }

        private async Task<HttpResponseMessage> SendAsync(HttpMethod _method, string _path, object _body, string _token)
        {
            HttpRequestMessage request = new HttpRequestMessage(_method, _path);
            // A null body sends no content, and a null token sends no Authorization header, which
            // is how the tests check unauthenticated calls.
            if (_body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(_body), Encoding.UTF8, "application/json");
            if (_token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            return await mFixture.Client.SendAsync(request);
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage _response)
        {
            // Reads the whole body as text and deserializes it with Newtonsoft.Json into the
            // requested type.
            return JsonConvert.DeserializeObject<T>(await _response.Content.ReadAsStringAsync());
        }
    }
}
