// SQL Server stand-in for this project's tests and tries (stubs/SqlServerStandIn), not a T-SQL engine:
// the command. Port, data folder, user and password come from the arguments or from SQLSTANDIN_PORT,
// SQLSTANDIN_DATA, SQLSTANDIN_USER and SQLSTANDIN_PASSWORD; it serves on 127.0.0.1 until killed.
using SqlServerStandIn;

string Arg(int i, string env, string def) => args.Length > i ? args[i] : Environment.GetEnvironmentVariable(env) ?? def;
string password = Arg(3, "SQLSTANDIN_PASSWORD", null);
if (password == null || !int.TryParse(Arg(0, "SQLSTANDIN_PORT", "1433"), out int port)) {
    Console.Error.WriteLine("usage: SqlServerStandIn <port> <dataDir> <user> <password>  (or SQLSTANDIN_PORT, SQLSTANDIN_DATA, SQLSTANDIN_USER, SQLSTANDIN_PASSWORD)");
    return 2;
}
using var server = new StandInServer(port, Arg(1, "SQLSTANDIN_DATA", "sqlstandin-data"), Arg(2, "SQLSTANDIN_USER", "sa"), password);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
Thread.Sleep(Timeout.Infinite);
return 0;
