/*
 * Drives the HTTP endpoints under Route against the running API, and gives each test its own fresh
 * client database. EditraceFixture runs once for the collection. It installs the core database,
 * adds the app row, points the SMTP settings at a local port, runs doInstallApplication and logs
 * in; every request then reuses its Token. Each test calls NewAlias for a new database and
 * ABS_ALIAS row, most of them enable both connectors through the API, and several seed rows with
 * direct SQL. Results are read back through grid endpoints or with direct queries on the client
 * database. Fresh GUIDs in database names and messages keep tests apart, since the fixture and its
 * core database are shared.
 */
using System.Data.SqlClient;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using cadmin_api.Models;
using cadmin_api.StartupInfos;
using melvatra.Common.Models;
using melvatra.Common.Utils.string_cipher;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using zaldavik;
using zaldavik.Utils;

namespace cadmin.Tests
{
    /// <summary>
    /// Every class marked [Collection("editrace")] shares one EditraceFixture instance, so
    /// InitializeAsync runs a single time before the first of these tests.
    /// </summary>
    [CollectionDefinition("editrace")]
    public class EditraceCollection : ICollectionFixture<EditraceFixture> { }

    /// Its own program (stand-in + API), so that gate G2 first sees the EDITRACE row written here.
    /// Installing the licence is refused at the key, so this does what it would do behind that check:
    /// the ABS_APPS row, ZaldaVik.doInstallApplication on the core database, and the notification settings.
    public class EditraceFixture : ApiFixture, IAsyncLifetime
    {
        /// <summary>
        /// J43 looks for delivered mail in this directory's "new" subfolder; the environment
        /// variable wins over the /tmp default.
        /// </summary>
        public string SmtpMailDir { get; } = Environment.GetEnvironmentVariable("CADMIN_MAILDIR") ?? "/tmp/cadmin-mail";
        /// <summary>
        /// Unique to this fixture instance, so J43 can pick its own message out of a shared mail
        /// directory by the To header.
        /// </summary>
        public string NotificationEmail { get; } = $"editrace-{Guid.NewGuid():N}@cadmin.test";
        /// <summary>
        /// Null until InitializeAsync has logged in; SendAsync puts it on every request as a Bearer
        /// token.
        /// </summary>
        public string Token { get; private set; }

        public async Task InitializeAsync()
        {
            // The base install has to run first, because the statements below write into the core
            // database's ABS_APPS and ABS_PARAMS tables.
            await InstallAsync();
            // LOWER(NEWID()) gives a lowercase GUID string as the row ID; the enum is cast to int
            // for APP_ID.
            Execute(CoreConnectionString, "INSERT INTO [ABS_APPS] ([ID], [APP_ID], [APP_NAME], [DATE_INSTALLATION]) VALUES (LOWER(NEWID()), @APP_ID, 'EdiTrace', GETDATE())",
                ("@APP_ID", (int)NORSATEC_APPLICATION_ID.EDITRACE));
            // The UPDATE has no WHERE clause, so every ABS_PARAMS row gets the local SMTP host.
            // The port defaults to 2525 when the variable is unset, and int.Parse throws if the
            // variable is set but not numeric.
            Execute(CoreConnectionString, "UPDATE [ABS_PARAMS] SET [SMTP_HOST] = '127.0.0.1', [SMTP_PORT] = @PORT, [SMTP_USERNAME] = NULL, [EMAIL_NOTIFICATION] = @EMAIL",
                ("@PORT", int.Parse(Environment.GetEnvironmentVariable("CADMIN_SMTP_PORT") ?? "2525")), ("@EMAIL", NotificationEmail));
            // Runs after the ABS_APPS row exists and before login, in the same order as the
            // licence install it replaces.
            WithConnectionFile(CoreConnectionString, () => new ZaldaVik()).doInstallApplication();
            // Logging in last means the token is issued after the install has finished.
            Token = await LoginAsync();
        }

        /// <summary>
        /// There is nothing to tear down: client databases created by NewAlias stay on the server.
        /// </summary>
        public Task DisposeAsync() => Task.CompletedTask;

        /// A client database holding the given tables (name, then its columns' definition), and its
        /// ABS_ALIAS row for Editrace with the connection string encrypted; returns the alias GUID.
        public string NewAlias(bool _gescom, bool _cpta, params string[] _tables)
        {
            // The "N" format has no dashes, so the name is CLIENT_ followed by 12 hex characters,
            // for example CLIENT_3f2a9c0b14de.
            string database = "CLIENT_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // CREATE DATABASE cannot target the database it creates, so this uses the same server
            // and credentials with master as the catalog.
            string master = new SqlConnectionStringBuilder(CoreConnectionString) { InitialCatalog = "master" }.ConnectionString;
            Execute(master, $"CREATE DATABASE [{database}]");
            string connectionString = ClientConnectionString(database);
            // Each spec is split at its first space only. "F_COMPTEA [ID] int NULL,
            // [CA_DateCreate] datetime NULL" becomes table F_COMPTEA with those two columns, while
            // a bare name such as "F_DOCLIGNE" gets a single nullable int ID column. All CREATE
            // TABLE statements go in one batch.
            Execute(connectionString, string.Concat(_tables.Select(table => table.Split(' ', 2)).Select(parts => $"CREATE TABLE [dbo].[{parts[0]}] ({(parts.Length > 1 ? parts[1] : "[ID] int NULL")});")));
            string guid = Guid.NewGuid().ToString();
            // The two flags are stored as 1 or 0 bytes. SOMMEIL, PAIE, IMMO and MDP are fixed at
            // 0, IS_CONNECTED at 1, and the connection string is stored encrypted.
            Execute(CoreConnectionString, @"INSERT INTO [ABS_ALIAS] ([GUID], [NOM_BASE], [RAISON_SOCIALE], [CONNECTION_STRING], [DATE_CREATION], [SOMMEIL], [GESCOM], [CPTA], [PAIE], [IMMO], [MDP], [APP_ID], [IS_CONNECTED])
                VALUES (@GUID, @NOM_BASE, 'Client Test', @CONNECTION_STRING, GETDATE(), 0, @GESCOM, @CPTA, 0, 0, 0, @APP_ID, 1)",
                ("@GUID", guid), ("@NOM_BASE", database), ("@CONNECTION_STRING", new cclStringCipherUtils().Encrypt(connectionString)),
                ("@GESCOM", (byte)(_gescom ? 1 : 0)), ("@CPTA", (byte)(_cpta ? 1 : 0)), ("@APP_ID", (byte)NORSATEC_APPLICATION_ID.EDITRACE));
            // Tests pass this GUID as AliasGuid; NomBaseAsync turns it back into the database
            // name.
            return guid;
        }

        public string ClientConnectionString(string _database)
        {
            // Keeps the server and credentials of the core connection and changes only the
            // catalog.
            return new SqlConnectionStringBuilder(CoreConnectionString) { InitialCatalog = _database }.ConnectionString;
        }

        /// <summary>
        /// Opens and disposes its own connection for each call. AddWithValue infers the SQL type
        /// from each CLR value, so a byte becomes tinyint and an int becomes int.
        /// </summary>
        public static void Execute(string _connectionString, string _sql, params (string Name, object Value)[] _parameters)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            connection.Open();
            using SqlCommand command = new SqlCommand(_sql, connection);
            foreach (var parameter in _parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value);
            command.ExecuteNonQuery();
        }
    }

    /// J36–J45 on the running program, each on its own client database (GESCOM and CPTA) whose tables
    /// are those the module guards probe and the tracking triggers attach to.
    [Collection("editrace")]
    public class EditraceJobsTests
    {
        /// <summary>
        /// Prefixed to every action name in SendAsync.
        /// </summary>
        private const string Route = "/api/Editrace/";
        /// F_COMPTEA has CA_DateCreate (CC_Track_COMPTEA_1234) and F_DOCENTETE has no DO_NetAPayer (the non-V5 triggers).
        internal static readonly string[] Tables =
        {
            "cbUserSession", "P_DOSSIER", "F_COMPTEA [ID] int NULL, [CA_DateCreate] datetime NULL",
            "F_ABOENTETE", "F_ABOLIGNE", "F_ABONNEMENT", "F_ARTCLIENT", "F_ARTCOMPTA", "F_ARTFOURNISS", "F_ARTICLE", "F_ARTICLERESSOURCE", "F_ARTSTOCK",
            "F_BANQUE", "F_BUDGET", "F_COLLABORATEUR", "F_COMPTEABUDGET", "F_COMPTEABUDGETG", "F_COMPTEG", "F_COMPTEGA", "F_COMPTEGBUDGET", "F_COMPTEGBUDGETA",
            "F_COMPTER", "F_COMPTET", "F_CREGLEMENT", "F_DEPOT", "F_DOCENTETE", "F_DOCLIGNE", "F_DOCREGL", "F_EBUDGET", "F_ECRITUREA", "F_ECRITUREC",
            "F_EPROTECTIONCIAL", "F_EPROTECTIONCPTA", "F_FAMCOMPTA", "F_FAMILLE", "F_JMOUV", "F_JOURNAUX", "F_NOMENCLAT", "F_PROTECTIONCIAL",
            "F_PROTECTIONCPTA", "F_REGLECH", "F_RESSOURCEPROD", "F_TAXE"
        };
        /// <summary>
        /// The collection-wide fixture, shared by every test in this class.
        /// </summary>
        private readonly EditraceFixture mFixture;

        public EditraceJobsTests(EditraceFixture _fixture)
        {
            mFixture = _fixture;
        }

        [Fact]
        public async Task J36_reports_the_connectors_not_installed_then_enabled_and_refuses_an_unknown_alias()
        {
            // The alias exists but nothing is enabled yet, so both connectors should report
            // NOT_INSTALLED.
            string guid = mFixture.NewAlias(true, true, Tables);

            StartupInfos_Editrace before = await GetAsync<StartupInfos_Editrace>("doGetStartupInfosAction_EdiTrace?AliasGuid=" + guid);
            // The comparison is ordered, so the dictionary must deserialize with the sales
            // connector key before the accounting one.
            Assert.Equal(new[] { Enum_Connecteur.GESTION_COMMERCIALE, Enum_Connecteur.COMPTABILITE }, before.mConnecteursStatutsLabels.Keys);
            Assert.Equal(Enum_ConnecteurStatus.NOT_INSTALLED, before.mConnecteursStatuts[Enum_Connecteur.GESTION_COMMERCIALE]);
            Assert.Equal(Enum_ConnecteurStatus.NOT_INSTALLED, before.mConnecteursStatuts[Enum_Connecteur.COMPTABILITE]);

            // The same action is then read again, to show that enabling flips both statuses.
            await EnableAsync(guid);
            StartupInfos_Editrace after = await GetAsync<StartupInfos_Editrace>("doGetStartupInfosAction_EdiTrace?AliasGuid=" + guid);
            Assert.Equal(2, after.mConnecteursStatuts.Count);
            Assert.Equal(Enum_ConnecteurStatus.ENABLED, after.mConnecteursStatuts[Enum_Connecteur.GESTION_COMMERCIALE]);
            Assert.Equal(Enum_ConnecteurStatus.ENABLED, after.mConnecteursStatuts[Enum_Connecteur.COMPTABILITE]);

            // This GUID was never inserted, so the lookup finds no alias and the API answers 400
            // instead of an empty result.
            HttpResponseMessage unknown = await SendAsync(HttpMethod.Get, "doGetStartupInfosAction_EdiTrace?AliasGuid=" + Guid.NewGuid(), null);
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Equal("Aucun alias associé !", (string)JObject.Parse(await unknown.Content.ReadAsStringAsync())["Message"]);
        }

        [Fact]
        public async Task J37_lists_every_trigger_of_both_connectors_with_its_label()
        {
            string guid = mFixture.NewAlias(true, true, Tables);
            await EnableAsync(guid);

            List<Dictionary<string, object>> rows = (await GetAsync<AbsGrid>("doBuildGridTriggerStatutsAction_Editrace?AliasGuid=" + guid)).mData;

            // The expected list is the sales triggers followed by the accounting ones, and the
            // comparison keeps order, so the grid must return them in exactly that sequence.
            IList<string> expected = ZaldaVik_ExecuteQuery.listTriggers_GCOM().Concat(ZaldaVik_ExecuteQuery.listTriggers_CPTA()).ToList();
            Assert.Equal(expected, rows.Select(row => (string)row["name"]).ToList());
            // Every trigger is reported with the enabled label right after EnableAsync.
            Assert.All(rows, row => Assert.Equal("Activé", row["is_disabled_LIBELLE"]));
        }

        [Fact]
        public async Task J38_lists_the_journal_row_with_the_user_name()
        {
            string guid = mFixture.NewAlias(true, true, Tables);
            await EnableAsync(guid);
            // Turning historisation off should write exactly one journal row; Assert.Single fails
            // on zero or several rows.
            await SaveHistorisationAsync(guid, false);

            Dictionary<string, object> row = Assert.Single((await GetAsync<AbsGrid>("doBuildGridTriggerHistorisationAction_Editrace?AliasGuid=" + guid)).mData);
            // The journal records the user behind the fixture's login token.
            Assert.Equal("norsatecAdmin", row["USERNAME"]);
            Assert.Equal("Arrêt manuel de l'historisation", row["JOURNAL_MESSAGE"]);
            Assert.Equal("Désactivation", row["JOURNAL_STATUS_LIBELLE"]);
        }

        [Fact]
        public async Task J39_disables_the_triggers()
        {
            string guid = mFixture.NewAlias(true, true, Tables);
            await EnableAsync(guid);

            await SaveHistorisationAsync(guid, false);

            List<Dictionary<string, object>> rows = (await GetAsync<AbsGrid>("doBuildGridTriggerStatutsAction_Editrace?AliasGuid=" + guid)).mData;
            // The count matches J37's list, so disabling must leave every listed trigger in place
            // and only change its state.
            Assert.Equal(ZaldaVik_ExecuteQuery.listTriggers_GCOM().Count + ZaldaVik_ExecuteQuery.listTriggers_CPTA().Count, rows.Count);
            Assert.All(rows, row => Assert.Equal("Désactivé", row["is_disabled_LIBELLE"]));
        }

        [Fact]
        public async Task J40_installs_the_triggers_and_refuses_a_database_of_an_old_version()
        {
            string guid = mFixture.NewAlias(true, true, Tables);
            await EnableAsync(guid);

            string database = await NomBaseAsync(guid);
            using (SqlConnection connection = new SqlConnection(mFixture.ClientConnectionString(database)))
            {
                connection.Open();
                List<string> enabled = new List<string>();
                // Reads every enabled trigger straight from the client database, bypassing the
                // API.
                using (SqlDataReader reader = new SqlCommand("SELECT name FROM sys.triggers WHERE is_disabled = 0", connection).ExecuteReader())
                    while (reader.Read()) enabled.Add(reader.GetString(0));
                IEnumerable<string> expected = ZaldaVik_ExecuteQuery.listTriggers_ERP().Concat(ZaldaVik_ExecuteQuery.listTriggers_GCOM()).Concat(ZaldaVik_ExecuteQuery.listTriggers_CPTA());
                // The ERP list is included as well, and Distinct drops any names shared between
                // the three lists. Both sides are sorted, so only the set of names matters.
                Assert.Equal(expected.Distinct().OrderBy(name => name), enabled.OrderBy(name => name));
                // None of the test's table specs create CC_EVENTHIST, so it must come from the
                // enable step, and it starts empty.
                Assert.Equal(0, (int)new SqlCommand("SELECT COUNT(*) FROM [CC_EVENTHIST]", connection).ExecuteScalar());
            }

            // This database has only F_DOCLIGNE and ABS_Eventhist and sales flagged alone; these
            // are the conditions the refusal below is checked against.
            string old = mFixture.NewAlias(true, false, "F_DOCLIGNE", "ABS_Eventhist");
            // Only the sales connector is requested, matching the alias's flags, so the refusal
            // comes from the old-version check.
            HttpResponseMessage refused = await SendAsync(HttpMethod.Post, "doEnableTriggerAction_Editrace", new { AliasGuid = old, Connecteurs = new[] { Enum_Connecteur.GESTION_COMMERCIALE } });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            // Only the start of the message is checked.
            Assert.StartsWith("Une ancienne version d'Editrace a été détectée", (string)JObject.Parse(await refused.Content.ReadAsStringAsync())["Message"]);
        }

        [Fact]
        public async Task J41_gives_the_global_state_of_the_alias()
        {
            string guid = mFixture.NewAlias(true, true, Tables);
            // The state is a list: before enabling it holds NOT_INSTALLED alone.
            Assert.Equal(new[] { Enum_GlobalState.NOT_INSTALLED }, await GetAsync<List<Enum_GlobalState>>("doGetAliasStatutAction_Editrace/" + guid));

            await EnableAsync(guid);
            Assert.Equal(new[] { Enum_GlobalState.ENABLED }, await GetAsync<List<Enum_GlobalState>>("doGetAliasStatutAction_Editrace/" + guid));

            // A single CC_ELOG row adds ERRORS_LOGGED next to ENABLED instead of replacing it.
            await InsertErrorLogAsync(guid, "CC_Track_ARTICLE_1", "J41");
            Assert.Equal(new[] { Enum_GlobalState.ENABLED, Enum_GlobalState.ERRORS_LOGGED }, await GetAsync<List<Enum_GlobalState>>("doGetAliasStatutAction_Editrace/" + guid));
        }

        [Fact]
        public async Task J42_lists_the_error_log_rows()
        {
            string guid = mFixture.NewAlias(true, true, Tables);
            await EnableAsync(guid);
            await InsertErrorLogAsync(guid, "CC_Track_ARTICLE_1", "J42 first");
            await InsertErrorLogAsync(guid, "CC_Track_ECRITUREC_2", "J42 second");

            List<Dictionary<string, object>> rows = (await GetAsync<AbsGrid>("doBuildGridTriggerActivitiesAction_Editrace?AliasGuid=" + guid)).mData;

            // Newest first: the second insert comes back before the first. This relies on the
            // delay in InsertErrorLogAsync giving them different ERROR_DATE values.
            Assert.Equal(new[] { "J42 second", "J42 first" }, rows.Select(row => (string)row["ERROR_MESSAGE"]));
            Assert.Equal(new[] { "CC_Track_ECRITUREC_2", "CC_Track_ARTICLE_1" }, rows.Select(row => (string)row["TRIGGER_NAME"]));
            // Fresh log rows report not sent until J43's mailing action runs.
            Assert.All(rows, row => Assert.Equal("Non envoyé", row["IS_MAILED"]));
        }

        [Fact]
        public async Task J43_mails_the_error_log_to_the_notification_address()
        {
            string guid = mFixture.NewAlias(true, true, Tables);
            await EnableAsync(guid);
            // A GUID in the message lets the decoded mail body be matched to this run.
            string message = "J43 " + Guid.NewGuid().ToString("N");
            await InsertErrorLogAsync(guid, "CC_Track_DOCLIGNE_1", message);

            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "doSendErrorLogsAction_Editrace", new { AliasGuid = guid });
            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());

            // The notification address is this fixture's own; the body comes base64-encoded.
            string mail = null;
            // Up to 40 attempts with 250 ms between them, so about ten seconds. The delay sits in
            // the loop's step, so it also follows the attempt that finds the mail.
            // Directory.GetFiles throws if the "new" folder does not exist.
            for (int i = 0; i < 40 && mail == null; i++, await Task.Delay(250))
                mail = Directory.GetFiles(Path.Combine(mFixture.SmtpMailDir, "new")).Select(File.ReadAllText).FirstOrDefault(text => text.Contains("To: " + mFixture.NotificationEmail));
            Assert.NotNull(mail);
            // The body starts at the first blank line. All whitespace is stripped so that base64
            // line breaks are gone before decoding as UTF-8. A file with no blank line makes
            // IndexOf return -1, and Substring then throws.
            Assert.Contains(message, Encoding.UTF8.GetString(Convert.FromBase64String(string.Concat(mail.Substring(mail.IndexOf("\n\n")).Where(c => !char.IsWhiteSpace(c))))));
            // Once mailed, every log row of the alias reports sent.
            Assert.All((await GetAsync<AbsGrid>("doBuildGridTriggerActivitiesAction_Editrace?AliasGuid=" + guid)).mData, row => Assert.Equal("Envoyé", row["IS_MAILED"]));
        }

        [Fact]
        public async Task J44_lists_the_archive_with_its_counts()
        {
            string guid = mFixture.NewAlias(true, true, Tables);
            await EnableAsync(guid);
            // Two event rows and, below, one info row all fall inside the period archived after
            // them.
            await InsertHistoryAsync(guid, "CC_EVENTHIST", new DateTime(2024, 1, 10), new DateTime(2024, 1, 20));
            await InsertHistoryAsync(guid, "CC_INFOSHIST", new DateTime(2024, 1, 15));
            await ArchiveAsync(guid, new DateTime(2024, 1, 1), new DateTime(2024, 1, 31));

            Dictionary<string, object> row = Assert.Single((await GetAsync<AbsGrid>("doBuildGridArchivesAction_Editrace?AliasGuid=" + guid)).mData);
            // Json.NET reads whole numbers inside an object dictionary as Int64, hence the long
            // literals.
            Assert.Equal(2L, row["EVENTHIST_DATA"]);
            Assert.Equal(1L, row["INFOSHIST_DATA"]);
            // Json.NET turns ISO date strings in object values into DateTime by default, so direct
            // equality works.
            Assert.Equal(new DateTime(2024, 1, 1), row["DATE_ARCHIVE_FROM"]);
            Assert.Equal(new DateTime(2024, 1, 31), row["DATE_ARCHIVE_TO"]);
            Assert.Equal(await NomBaseAsync(guid), row["NOM_BASE"]);
        }

        [Fact]
        public async Task J45_archives_the_history_rows_of_the_period()
        {
            string guid = mFixture.NewAlias(true, true, Tables);
            await EnableAsync(guid);
            // One row falls exactly on the lower bound, one inside the period, and one the day
            // after the upper bound.
            await InsertHistoryAsync(guid, "CC_EVENTHIST", new DateTime(2024, 2, 1), new DateTime(2024, 2, 28), new DateTime(2024, 3, 1));
            // The info row falls the day before the lower bound, so it must stay put.
            await InsertHistoryAsync(guid, "CC_INFOSHIST", new DateTime(2024, 1, 31));

            await ArchiveAsync(guid, new DateTime(2024, 2, 1), new DateTime(2024, 2, 29));

            using SqlConnection connection = new SqlConnection(mFixture.ClientConnectionString(await NomBaseAsync(guid)));
            connection.Open();
            // COUNT(*) returns int, so the cast on ExecuteScalar is exact.
            int Count(string _sql) => (int)new SqlCommand(_sql, connection).ExecuteScalar();
            // Of 3 event rows, 2 move to the archive and 1 stays, so the lower bound is inclusive
            // and the row after the upper bound is excluded. The info row stays, and its archive
            // table stays empty.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM [CC_EVENTHIST]"));
            Assert.Equal(2, Count("SELECT COUNT(*) FROM [CC_EVENTHIST_ARCHIVE]"));
            Assert.Equal(1, Count("SELECT COUNT(*) FROM [CC_INFOSHIST]"));
            Assert.Equal(0, Count("SELECT COUNT(*) FROM [CC_INFOSHIST_ARCHIVE]"));
        }

        /// <summary>
        /// Enables both connectors. The response body serves as the failure message, so a failed
        /// enable shows the server's error.
        /// </summary>
        private async Task EnableAsync(string _guid)
        {
            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "doEnableTriggerAction_Editrace",
                new { AliasGuid = _guid, Connecteurs = new[] { Enum_Connecteur.GESTION_COMMERCIALE, Enum_Connecteur.COMPTABILITE } });
            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// False stops historisation; J38 and J39 use this to produce the journal row and the
        /// disabled triggers.
        /// </summary>
        private async Task SaveHistorisationAsync(string _guid, bool _enabled)
        {
            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "doSaveTriggerHistorisationAction_Editrace", new { AliasGuid = _guid, Enabled = _enabled });
            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        }

        private async Task ArchiveAsync(string _guid, DateTime _from, DateTime _to)
        {
            // BorneInf and BorneSup are the lower and upper bounds of the archive period.
            HttpResponseMessage response = await SendAsync(HttpMethod.Post, "doArchiveDataAction_Editrace", new { AliasGuid = _guid, BorneInf = _from, BorneSup = _to });
            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        }

        private async Task InsertErrorLogAsync(string _guid, string _trigger, string _message)
        {
            // Writes straight into the client database's error log, which the enable step is
            // expected to have created; only the trigger name and the message vary.
            EditraceFixture.Execute(mFixture.ClientConnectionString(await NomBaseAsync(_guid)),
                "INSERT INTO [CC_ELOG] ([ERROR_DATE], [TRIGGER_NAME], [ERROR_NUMBER], [ERROR_SEVERITY], [ERROR_LINE], [ERROR_MESSAGE], [UTILISATEUR]) VALUES (@DATE, @TRIGGER, 515, 16, 7, @MESSAGE, 'sa')",
                ("@DATE", DateTime.Now), ("@TRIGGER", _trigger), ("@MESSAGE", _message));
            await Task.Delay(10); // distinct ERROR_DATE values, which order the log
        }

        /// <summary>
        /// The table name is interpolated into the SQL, so only CC_EVENTHIST and CC_INFOSHIST
        /// should be passed. Every row gets the same trigger, table and operation, and only
        /// EVENT_DATE differs.
        /// </summary>
        private async Task InsertHistoryAsync(string _guid, string _table, params DateTime[] _dates)
        {
            // The database name is looked up again for each date, and each insert opens its own
            // connection.
            foreach (DateTime date in _dates)
                EditraceFixture.Execute(mFixture.ClientConnectionString(await NomBaseAsync(_guid)),
                    $"INSERT INTO [{_table}] ([TRIGGER_NAME], [TABLE_NAME], [OPERATION], [ROWS_COUNT], [EVENT_DATE], [UTILISATEUR], [POSTE]) VALUES ('CC_Track_ARTICLE_1', 'F_ARTICLE', 'UPDATE', 1, @DATE, 'sa', 'PC')",
                    ("@DATE", date));
        }

        /// The alias's client database, named in its ABS_ALIAS row.
        private async Task<string> NomBaseAsync(string _guid)
        {
            using SqlConnection connection = new SqlConnection(mFixture.CoreConnectionString);
            await connection.OpenAsync();
            using SqlCommand command = new SqlCommand("SELECT [NOM_BASE] FROM [ABS_ALIAS] WHERE [GUID] = @GUID", connection);
            command.Parameters.AddWithValue("@GUID", _guid);
            // If no alias row matches, ExecuteScalar returns null and the cast yields a null name.
            return (string)await command.ExecuteScalarAsync();
        }

        private async Task<T> GetAsync<T>(string _action)
        {
            // A GET carries no body, only the Bearer token.
            HttpResponseMessage response = await SendAsync(HttpMethod.Get, _action, null);
            // The body is read before the status check, so a failure message carries the server's
            // answer.
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            // Newtonsoft maps the JSON onto T; the grid tests read mData rows as dictionaries.
            return JsonConvert.DeserializeObject<T>(body);
        }

        private Task<HttpResponseMessage> SendAsync(HttpMethod _method, string _action, object _body)
        {
            // The action may include a query string or a path segment, since it is appended to
            // Route as given.
            HttpRequestMessage request = new HttpRequestMessage(_method, Route + _action);
            // A null body sends no content at all, not a JSON "null".
            if (_body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(_body), Encoding.UTF8, "application/json");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mFixture.Token);
            // Returns the client's task without awaiting it; the callers await it.
            return mFixture.Client.SendAsync(request);
        }
    }
}
