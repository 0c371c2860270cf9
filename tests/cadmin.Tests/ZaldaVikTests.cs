using System.Data.SqlClient;
using Xunit;
using zaldavik;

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
            string database = "CORE_" + Guid.NewGuid().ToString("N").Substring(0, 12);
            EditraceFixture.Execute(mFixture.ClientConnectionString("master"), $"CREATE DATABASE [{database}]");
            string core = mFixture.ClientConnectionString(database);

            ApiFixture.WithConnectionFile(core, () => new ZaldaVik()).doInstallApplication();
            Assert.Equal(new[] { "H_ARCHIVE", "H_JOURNAL" }, CoreTables(core));

            ApiFixture.WithConnectionFile(core, () => new ZaldaVik()).doUninstallApplication();
            Assert.Empty(CoreTables(core));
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
