/*
 * Calls the module library directly, without HTTP, against databases created for the test. The
 * install test creates a randomly named core database, installs and uninstalls the module there,
 * and checks that the two core tables appear and then go. The trigger test builds an alias
 * database with chosen columns, runs trigger handling, and reads back the status of one tracking
 * trigger. Each ZaldaVik instance is built through ApiFixture.WithConnectionFile with the core
 * connection string of the test.
 */
using System.Data.SqlClient;
using System.Globalization;
using melvatra.Common.Libs.NorsatecCoreLib;
using melvatra.Common.Models;
using Xunit;
using zaldavik;
using zaldavik.Utils;

namespace cadmin.Tests
{
    /// The module library as the licence jobs reach it (J58), on the SQL Server stand-in.
    [Collection("editrace")]
    public class ZaldaVikTests
    {
        private readonly EditraceFixture mFixture;

        public ZaldaVikTests(EditraceFixture _fixture)
        {
            mFixture = _fixture;
        }

        [Fact]
        public void J58_install_creates_the_core_tables_and_uninstall_drops_them()
        {
            // Twelve hex digits of a fresh GUID give each run its own database name.
            string database = "CORE_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            EditraceFixture.Execute(mFixture.ClientConnectionString("master"), $"CREATE DATABASE [{database}]");
            string core = mFixture.ClientConnectionString(database);

            ApiFixture.WithConnectionFile(core, () => new ZaldaVik()).doInstallApplication();
            Assert.Equal(new[] { "H_ARCHIVE", "H_JOURNAL" }, CoreTables(core));

            // A journal entry written where dates read day first (fr-FR) keeps the date it was written.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // This thread is switched to a day-first culture, and the finally block restores the
            // previous one so later code on the thread is unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                ZaldaVik_ExecuteQuery.runQuery_CreateJournal(core, "J58", 58, 1);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            using (SqlConnection connection = new SqlConnection(core))
            {
                connection.Open();
                DateTime written = (DateTime)new SqlCommand("SELECT [JOURNAL_DATE] FROM [H_JOURNAL] WHERE [BASE_ID] = 58", connection).ExecuteScalar();
                // A date read with day and month swapped would land days or months away, so a
                // five-minute window around now is enough. The written value in ISO form is the
                // failure message.
                Assert.True(Math.Abs((written - DateTime.Now).TotalMinutes) < 5, written.ToString("o"));
            }

            ApiFixture.WithConnectionFile(core, () => new ZaldaVik()).doUninstallApplication();
            // CoreTables looks only at the two module tables, so an empty list means uninstall
            // dropped both.
            Assert.Empty(CoreTables(core));
        }

        /// doHandleTrigger chooses the F_COMPTEA tracking script from the columns it finds (doesColumnExist):
        /// the V5 script for cbCreation, none when neither probe column is there.
        [Fact]
        public void Triggers_follow_the_columns_the_module_probes()
        {
            Assert.Equal(Enum_TriggerStatus.ENABLED, ComptaTriggerAfterInstall("F_COMPTEA [ID] int NULL, [cbCreation] datetime NULL"));
            Assert.Equal(Enum_TriggerStatus.ABSENT, ComptaTriggerAfterInstall("F_COMPTEA [ID] int NULL"));
        }

        private Enum_TriggerStatus ComptaTriggerAfterInstall(string _comptea)
        {
            // Starts from EditraceJobsTests.Tables and swaps in only the F_COMPTEA definition
            // under test and a two-column F_DOCENTETE.
            string[] tables = EditraceJobsTests.Tables.Select(t => t.StartsWith("F_COMPTEA ") ? _comptea : t == "F_DOCENTETE" ? "F_DOCENTETE [ID] int NULL, [DO_NetAPayer] float NULL" : t).ToArray();
            string guid = mFixture.NewAlias(true, false, tables);
            // The alias is read back from the core database by its GUID to get the connection
            // string and numeric ID that the module calls need.
            Model_Alias alias = ((IcclNorsatecCoreLib)new cclNorsatecCoreLib(mFixture.CoreConnectionString)).doGetNorsatecModuleAlias(NORSATEC_APPLICATION_ID.EDITRACE, guid);
            ZaldaVik zaldaVik = ApiFixture.WithConnectionFile(mFixture.CoreConnectionString, () => new ZaldaVik());
            // Trigger handling runs before the status query, so the status reflects what this call
            // installed for the gestion commerciale connector.
            zaldaVik.doHandleTrigger(alias.CONNECTION_STRING, alias.ID, Enum_Connecteur.GESTION_COMMERCIALE, true);
            // Single requires the status call to return exactly one entry for this alias; the
            // named trigger's status is then looked up in it.
            return zaldaVik.doGetTriggersStatus(alias.CONNECTION_STRING, alias.ID).Single()["CC_Track_COMPTEA_1234"];
        }

        private static List<string> CoreTables(string _connectionString)
        {
            using SqlConnection connection = new SqlConnection(_connectionString);
            connection.Open();
            using SqlCommand command = new SqlCommand("SELECT [name] FROM sys.tables WHERE [name] IN ('H_JOURNAL', 'H_ARCHIVE') ORDER BY [name]", connection);
            using SqlDataReader reader = command.ExecuteReader();
            List<string> tables = new List<string>();
            while (reader.Read()) tables.Add(reader.GetString(0));
            return tables;
        }
    }
}
