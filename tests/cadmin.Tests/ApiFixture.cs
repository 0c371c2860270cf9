using System.Data.SqlClient;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using cadmin_api.Controllers.ReqParams;
using cadmin_api.Data.UnitOfWork;
using cadmin_api.Services.TokenServices;
using melvatra.Common.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlServerStandIn;
using Xunit;

namespace cadmin.Tests
{
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFixture> { }

    /// The running program as its users run it: the SQL Server stand-in in this process, and the
    /// real API started as a child process (own working directory, where it writes its connection
    /// file), reached over HTTP. InstallAsync performs the install (J2) once.
    public class ApiFixture : IDisposable
    {
        public const string SqlUser = "sa";
        public const string SqlPassword = "Stand-in#2024";
        /// First password of norsatecAdmin, as seeded by MIGRATION_INSERT_DATAS_SCRIPT.sql.
        public const string AdminPassword = "CAdmin#2024";

        private readonly StandInServer mSql;
        private readonly ApiProcess mApi;
        private bool mInstalled;
        private string mAccessToken;

        public HttpClient Client => mApi.Client;
        public ReqParams_AppSqlConfiguration SqlConfig { get; }
        public string CoreConnectionString { get; }
        public string InstallationDir { get; } = TempDir();

        public ApiFixture()
        {
            mSql = new StandInServer(FreePort(), TempDir(), SqlUser, SqlPassword);
            mSql.Start();
            SqlConfig = new ReqParams_AppSqlConfiguration
            {
                SQL_Instance = $"127.0.0.1,{mSql.Port}",
                SQL_TypeAuthentification = Enum_TypeAuthentificationSQL.SQL,
                SQL_Username = SqlUser,
                SQL_Password = SqlPassword
            };
            CoreConnectionString = new SqlConnectionStringBuilder
            {
                DataSource = SqlConfig.SQL_Instance, InitialCatalog = "ABS_NORSATEC_COREDB", UserID = SqlUser, Password = SqlPassword
            }.ConnectionString;
            mApi = ApiProcess.StartAsync().GetAwaiter().GetResult();
        }

        /// J2 once: installs from a package zip built here (the folders AppService checks).
        public async Task InstallAsync()
        {
            if (mInstalled || bool.Parse(await Client.GetStringAsync("/api/App/doCheckIfAppInstalled")))
            {
                mInstalled = true;
                return;
            }
            var form = new MultipartFormDataContent
            {
                { new StringContent(SqlConfig.SQL_Instance), "SQL_Instance" },
                { new StringContent("SQL"), "SQL_TypeAuthentification" },
                { new StringContent(SqlUser), "SQL_Username" },
                { new StringContent(SqlPassword), "SQL_Password" },
                { new StringContent("Société Test"), "NOM_SOCIETE" },
                { new StringContent(InstallationDir), "INSTALLATION_DIR" },
                { new ByteArrayContent(BuildPackage()), "INSTALLATION_FILE", "2.6.4.zip" }
            };
            HttpResponseMessage response = await Client.PostAsync("/api/App/doInstallAppAction_App", form);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Install refused ({response.StatusCode}): {await response.Content.ReadAsStringAsync()}");
            mInstalled = true;
        }

        /// An installed-application row without a licence key, enough for gate G2.
        public async Task AddAppRowAsync()
        {
            await InstallAsync();
            using SqlConnection connection = new SqlConnection(CoreConnectionString);
            await connection.OpenAsync();
            if ((int)await new SqlCommand("SELECT COUNT(*) FROM [ABS_APPS]", connection).ExecuteScalarAsync() == 0)
                await new SqlCommand("INSERT INTO [ABS_APPS] ([ID], [APP_ID], [APP_NAME], [DATE_INSTALLATION]) VALUES (LOWER(NEWID()), 3, 'EdiTrace', GETDATE())", connection).ExecuteNonQueryAsync();
        }

        /// J7 once: norsatecAdmin signed in with RSA-encrypted credentials; the access token is kept.
        public async Task<string> LoginAsync()
        {
            if (mAccessToken != null) return mAccessToken;
            await InstallAsync();
            HttpResponseMessage response = await Client.PostAsJsonAsync("/api/Auth/Login", new { UserName = Encrypt("norsatecAdmin"), Password = Encrypt(AdminPassword) });
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException($"Login refused ({response.StatusCode}): {await response.Content.ReadAsStringAsync()}");
            mAccessToken = JsonConvert.DeserializeObject<Model_AuthenticatedAccess>(await response.Content.ReadAsStringAsync()).AccessToken;
            return mAccessToken;
        }

        /// An access token of the user that expired an hour ago, signed with the API's Jwt settings
        /// (appsettings.json), as a client holds it once its session has run out.
        public static string ExpiredAccessToken(string _userName)
        {
            IConfiguration configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(SourceDir(), "appsettings.json")).Build();
            return new TokenServices(configuration).GenerateToken(new[] { new Claim(ClaimTypes.Name, _userName), new Claim(ClaimTypes.NameIdentifier, _userName) }, DateTime.Now.AddHours(-1));
        }

        /// As a client encrypts for the API: RSA (PKCS#1 v1.5) with the public key named in
        /// appsettings.json (Rsa:PublicKeyFile), in Base64.
        public static string Encrypt(string _text)
        {
            string src = SourceDir();
            using RSA rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(Path.Combine(src, (string)JObject.Parse(File.ReadAllText(Path.Combine(src, "appsettings.json")))["Rsa"]["PublicKeyFile"])));
            return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(_text), RSAEncryptionPadding.Pkcs1));
        }

        /// Package 2.6.4: webapp with the six deploy files, updateCenter with Version.json and one
        /// module version (Editrace 1.0.0) holding the same six files.
        public static byte[] BuildPackage()
        {
            string[] sources = { "WebApi.deploy.cmd", "WebApi.deploy-readme.txt", "WebApi.Parameters.xml", "WebApi.SetParameters.xml", "WebApi.SourceManifest.xml", "WebApi.zip" };
            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                void Add(string path, string text)
                {
                    using var writer = new StreamWriter(zip.CreateEntry(path).Open());
                    writer.Write(text);
                }
                foreach (string source in sources)
                {
                    Add("2.6.4/webapp/" + source, "");
                    Add("2.6.4/updateCenter/Editrace/1.0.0/" + source, "");
                }
                Add("2.6.4/updateCenter/Version.json",
                    "{\"3\":[{\"appName\":\"Editrace\",\"appKey\":3,\"versionNumber\":\"1.0.0\",\"ftpFolderPath\":\"/2.6.4/updateCenter/Editrace/1.0.0/\"}]}");
            }
            return stream.ToArray();
        }

        public void Dispose()
        {
            mApi.Dispose();
            mSql.Dispose();
        }

        /// The program's data access on this fixture's core database.
        public IUnitOfWork UnitOfWork()
        {
            return WithConnectionFile(CoreConnectionString, () => new cadmin_api.Data.UnitOfWork.UnitOfWork());
        }

        private static readonly object ConnectionFileLock = new object();

        /// The program's own objects (UnitOfWork, ZaldaVik) read the core connection from the
        /// connection file of the current directory when they are created; this creates one there.
        public static T WithConnectionFile<T>(string _connectionString, Func<T> _create)
        {
            lock (ConnectionFileLock)
            {
                string path = melvatra.Utils.AppParams.DBN_APP_CONNECTION_PATH;
                File.WriteAllText(path, _connectionString);
                try { return _create(); }
                finally { File.Delete(path); }
            }
        }

        /// 001_cadminapi/src of this checkout.
        public static string SourceDir()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "cadmin.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(root, "001_cadminapi", "src");
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cadmin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// One start of the API (`dotnet cadmin_api.dll`) in a fresh working directory, so that it has
    /// no connection file until it is installed or configured.
    public sealed class ApiProcess : IDisposable
    {
        private readonly Process mProcess;
        private readonly StringBuilder mOutput = new StringBuilder();

        public HttpClient Client { get; }
        public string WorkDir { get; }

        private ApiProcess(string workDir, int port)
        {
            WorkDir = workDir;
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string src = ApiFixture.SourceDir();
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (string arg in new[] { Path.Combine(src, "bin", configuration, "net10.0", "cadmin_api.dll"), "--urls", $"http://127.0.0.1:{port}", "--contentRoot", src })
                start.ArgumentList.Add(arg);
            mProcess = Process.Start(start);
            mProcess.OutputDataReceived += (_, e) => { lock (mOutput) mOutput.AppendLine(e.Data); };
            mProcess.ErrorDataReceived += (_, e) => { lock (mOutput) mOutput.AppendLine(e.Data); };
            mProcess.BeginOutputReadLine();
            mProcess.BeginErrorReadLine();
            Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromMinutes(2) };
        }

        public static async Task<ApiProcess> StartAsync()
        {
            var api = new ApiProcess(ApiFixture.TempDir(), ApiFixture.FreePort());
            for (int i = 0; i < 150; i++)
            {
                if (api.mProcess.HasExited) break;
                try
                {
                    if ((await api.Client.GetAsync("/Ping")).IsSuccessStatusCode) return api;
                }
                catch (HttpRequestException) { }
                await Task.Delay(200);
            }
            string output;
            lock (api.mOutput) output = api.mOutput.ToString();
            api.Dispose();
            throw new InvalidOperationException("The API did not answer /Ping:\n" + output);
        }

        public void Dispose()
        {
            Client.Dispose();
            if (!mProcess.HasExited) mProcess.Kill(true);
            mProcess.WaitForExit();
            mProcess.Dispose();
        }
    }
}
