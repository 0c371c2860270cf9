// SQL Server stand-in for this project's tests and tries (stubs/SqlServerStandIn), not a T-SQL engine:
// one connection's session over SQLite (<dataDir>/<database>.db). It runs a batch statement by statement,
// keeps variables, the transaction and SCOPE_IDENTITY, answers the catalog views and functions the code
// asks, and records triggers, procedures and functions in the table __tsql_objects of their database
// (name, type, parent table, is_disabled, body): their bodies are never run.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed class Scope {
    public readonly Dictionary<string, object> V = new(StringComparer.OrdinalIgnoreCase);
    public object Get(string v) => V.TryGetValue(v.TrimStart('@'), out var x) ? x : null;
}

sealed partial class Engine : IDisposable {
    const StringComparison OIC = StringComparison.OrdinalIgnoreCase;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    const string Views = @"
CREATE TEMP VIEW sys_tables AS SELECT name COLLATE NOCASE AS name, OBJID(name) AS object_id, 'U' AS type, 'USER_TABLE' AS type_desc, 1 AS schema_id
  FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' AND substr(name, 1, 2) <> '__';
CREATE TEMP VIEW sys_triggers AS SELECT name COLLATE NOCASE AS name, OBJID(name) AS object_id, OBJID(parent) AS parent_id, is_disabled, 'TR' AS type
  FROM main.__tsql_objects WHERE type = 'TR';
CREATE TEMP VIEW sys_objects AS SELECT name, object_id, type, 0 AS parent_object_id FROM sys_tables
  UNION ALL SELECT name COLLATE NOCASE, OBJID(name), type, CASE WHEN parent IS NULL THEN 0 ELSE OBJID(parent) END FROM main.__tsql_objects;
CREATE TEMP VIEW sys_procedures AS SELECT name, object_id, type FROM sys_objects WHERE type = 'P';
CREATE TEMP VIEW information_schema_tables AS SELECT DB_NAME() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sys_tables;
CREATE TEMP VIEW information_schema_columns AS SELECT DB_NAME() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, t.name AS TABLE_NAME,
  p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, TYPENAME(p.type) AS DATA_TYPE, CASE p.""notnull"" WHEN 0 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE
  FROM sys_tables t JOIN pragma_table_info(t.name) p;
CREATE TEMP TABLE sys_databases(name NVARCHAR COLLATE NOCASE, database_id INT, state_desc NVARCHAR, state TINYINT);";

    static readonly ConcurrentDictionary<string, int> inUse = new();   // database file → sessions on it
    readonly string dir, loginDb; string file;
    readonly HashSet<string> attached = new(StringComparer.OrdinalIgnoreCase), saves = new(StringComparer.OrdinalIgnoreCase);
    SqliteConnection c; Reply w; bool rpc, noCount; object lastId; long lastRows, tranId; int tranCount;
    public string Db { get; private set; }

    public Engine(string dir, string db) { this.dir = dir; Open(db); loginDb = Db; }

    public static string FindDb(string dir, string name) => name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ? null
        : Directory.GetFiles(dir, "*.db").FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(name, OIC));

    public static SqliteConnection Connect(string file) {
        var k = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        k.Open();
        Exec(k, "PRAGMA trusted_schema = ON; PRAGMA journal_mode = WAL; CREATE TABLE IF NOT EXISTS __tsql_objects(name NVARCHAR COLLATE NOCASE PRIMARY KEY, " +
            "type NVARCHAR, parent NVARCHAR COLLATE NOCASE, is_disabled BIT NOT NULL DEFAULT 0, body NVARCHAR)");
        return k;
    }

    void Open(string db) {
        var f = FindDb(dir, db) ?? throw new SqlError($"Database '{db}' does not exist. Make sure that the name is entered correctly.");
        var k = Connect(f);
        Register(k);
        Exec(k, Views);
        Close(); c = k; file = f; attached.Clear(); Db = Path.GetFileNameWithoutExtension(f);
        inUse.AddOrUpdate(f, 1, (_, v) => v + 1);
    }

    void Register(SqliteConnection k) {
        // GETDATE and SYSDATETIME both give local time as text in DateFormat, to the millisecond,
        // where SQL Server returns a datetime and a finer datetime2 value.
        k.CreateFunction("GETDATE", () => DateTime.Now.ToString(DateFormat, Inv));
        k.CreateFunction("SYSDATETIME", () => DateTime.Now.ToString(DateFormat, Inv));
        k.CreateFunction("GETUTCDATE", () => DateTime.UtcNow.ToString(DateFormat, Inv));
        k.CreateFunction("NEWID", () => Guid.NewGuid().ToString().ToUpperInvariant());
        k.CreateFunction("SCOPE_IDENTITY", () => lastId);
        k.CreateFunction("DB_NAME", () => Db);
        k.CreateFunction("OBJECT_ID", (object n) => ObjectId(Str(n), null));
        k.CreateFunction("OBJECT_ID", (object n, object t) => ObjectId(Str(n), Str(t)));
        k.CreateFunction("OBJECT_NAME", (object id) => ObjectName(id));
        // The database argument is ignored: the id is looked up only in the current database,
        // unlike SQL Server's OBJECT_NAME.
        k.CreateFunction("OBJECT_NAME", (object id, object db) => ObjectName(id));
        k.CreateFunction("COL_LENGTH", (object t, object col) => ColLength(Str(t), Str(col)));
        k.CreateFunction("QUOTENAME", (object s) => Str(s) is string x ? "[" + x.Replace("]", "]]") + "]" : null);
        k.CreateFunction("UPPER", (object s) => Str(s)?.ToUpperInvariant());
        k.CreateFunction("LOWER", (object s) => Str(s)?.ToLowerInvariant());
        k.CreateFunction("LEN", (object s) => Str(s) is string x ? x.TrimEnd().Length : (object)null);
        k.CreateFunction("__DT", (object v) => v is string s ? (ParseDate(s) ?? throw new SqlError("Conversion failed when converting date and/or time from character string.")).ToString(DateFormat, Inv) : v);
        k.CreateFunction("OBJID", (object n) => Str(n) is string x ? Id(x) : (object)null);
        k.CreateFunction("TYPENAME", (object s) => Str(s) is string x ? Regex.Replace(x, @"\(.*", "").Trim().ToLowerInvariant().Replace("integer", "int") : null);
    }

    static string Str(object v) => v is null or DBNull ? null : Convert.ToString(v, Inv);
    public static DateTime? ParseDate(string s) => DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out var d)
        || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out d) ? d : null;

    // ---- requests
    public void Batch(string sql, Dictionary<string, object> prms, Reply w, bool rpc) {
        this.w = w; this.rpc = rpc; lastId = null;
        var sc = new Scope();
        if (prms != null) foreach (var kv in prms) sc.V[kv.Key.TrimStart('@')] = kv.Value;
        Run(sql, sc);
    }

    public void Proc(string p) {
        // A recorded procedure's body is never run.
        if (ObjType(c, p) != "P") throw new SqlError($"Could not find stored procedure '{p}'.");
    }

    public void Tran(Reply w, int req, string name, bool beginAgain) {
        this.w = w;
        if (req == 5) BeginTran();
        else if (req == 9) { Exec(c, "SAVEPOINT " + Q(name)); saves.Add(name); }
        else if (req == 8 && saves.Contains(name)) Exec(c, "ROLLBACK TO " + Q(name));
        else if (req is 7 or 8) EndTran(req == 7);
        else throw new SqlError($"Transaction manager request {req} is not supported by the stand-in.");
        if (beginAgain) BeginTran();
    }

    public void Reset(bool keepTran) {
        if (!keepTran && tranCount > 0) { tranCount = 0; saves.Clear(); Exec(c, "ROLLBACK"); }
        noCount = false;
        if (!Db.Equals(loginDb, OIC) && tranCount == 0) Open(loginDb);
    }

    void BeginTran() {
        if (tranCount++ > 0) return;
        Exec(c, "BEGIN"); // deferred: like SQL Server, an open transaction that wrote nothing blocks no one
        w.Env(8, BitConverter.GetBytes(++tranId), Array.Empty<byte>());
    }

    void EndTran(bool commit) {
        if (tranCount == 0) throw new SqlError($"The {(commit ? "COMMIT" : "ROLLBACK")} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (commit && --tranCount > 0) return;
        tranCount = 0; saves.Clear();
        Exec(c, commit ? "COMMIT" : "ROLLBACK");
        w.Env((byte)(commit ? 9 : 10), Array.Empty<byte>(), BitConverter.GetBytes(tranId));
    }

    // ---- statements
    void Run(string sql, Scope sc) {
        foreach (var s in TSql.Parse(sql)) if (!Exec(s, sc)) return;
    }

    bool Exec(Stmt s, Scope sc) {
        switch (s.Kind) {
            case "IF":
                var e = new List<Tok> { Tok.W("CASE"), Tok.W("WHEN") }; e.AddRange(s.T); e.AddRange(new[] { Tok.W("THEN"), new Tok(TK.Num, "1"), Tok.W("ELSE"), new Tok(TK.Num, "0"), Tok.W("END") });
                var n = Convert.ToInt64(Eval(e, sc)) == 1 ? s.A : s.B;
                return n == null || Exec(n, sc);
            case "BLOCK":
                foreach (var x in s.Body) if (!Exec(x, sc)) return false;
                return true;
            case "OBJ": CreateObject(s); return true;
            default: return Simple(s.T, sc);
        }
    }

    bool Simple(List<Tok> t, Scope sc) {
        string k = t[0].U, k2 = t.Count > 1 ? t[1].U : "";
        int j = 2;
        switch (k) {
            case "SELECT" when t.Count > 2 && t[1].K == TK.Var && t[2].Sym("="): SelectAssign(t, sc); break;
            case "DECLARE":
                foreach (var d in TSql.Split(t, 1, t.Count)) {
                    if (d.Any(x => x.Is("TABLE"))) throw new SqlError("Table variables are not supported by the stand-in.");
                    int e = d.FindIndex(x => x.Sym("="));
                    sc.V[d[0].T.TrimStart('@')] = e < 0 ? null : Eval(d.GetRange(e + 1, d.Count - e - 1), sc);
                }
                break;
            case "SET" when t[1].K == TK.Var && t.Count > 3 && t[2].Sym("="): sc.V[t[1].T.TrimStart('@')] = Eval(t.GetRange(3, t.Count - 3), sc); break;
            // SET options other than NOCOUNT, such as XACT_ABORT or ANSI_NULLS, are accepted and
            // have no effect here.
            case "SET": if (k2 == "NOCOUNT") noCount = t[2].Is("ON"); break;
            case "EXEC": case "EXECUTE": Execute(t, sc); break;
            // PRINT sends nothing to the client, where SQL Server returns its text as an
            // informational message.
            case "PRINT": case "GO": break;
            case "RETURN": return false;
            case "USE":
                if (tranCount > 0) throw new SqlError("USE is not supported by the stand-in inside a transaction.");
                var old = Db; Open(t[1].T); w.EnvStr(1, Db, old);
                break;
            case "BEGIN": BeginTran(); break;
            case "COMMIT": EndTran(true); break;
            case "ROLLBACK":
                if (t.Count > 2 && saves.Contains(t[2].T)) Exec(c, "ROLLBACK TO " + Q(t[2].T)); else EndTran(false);
                break;
            case "SAVE": Exec(c, "SAVEPOINT " + Q(t[2].T)); saves.Add(t[2].T); break;
            // Both always throw, with the first string literal as the message; unlike SQL Server,
            // a low-severity RAISERROR does not become an informational message, and format
            // arguments and error numbers are not applied.
            case "RAISERROR": case "THROW": throw new SqlError(t.FirstOrDefault(x => x.K == TK.Str)?.T ?? "Error raised.");
            case "ENABLE": case "DISABLE":
                var names = Names(t, ref j); j++;
                // ENABLE or DISABLE TRIGGER … ON DATABASE or ON ALL SERVER does nothing here.
                if (!t[j].Is("DATABASE") && !t[j].Is("ALL")) Toggle(TSql.Name(t, ref j), k == "DISABLE", names);
                break;
            // TRUNCATE runs as DELETE, so an AUTOINCREMENT table keeps its sequence and new rows
            // go on from the old highest id, where SQL Server's TRUNCATE TABLE reseeds the
            // identity.
            case "TRUNCATE": var del = new List<Tok> { Tok.W("DELETE"), Tok.W("FROM") }; del.AddRange(t.Skip(2)); Query(del, sc); break;
            case "CREATE" when k2 == "DATABASE": CreateDb(t[2].T); break;
            case "CREATE" when k2 == "TABLE": Query(CreateTable(t), sc); break;
            case "DROP" when k2 is "TRIGGER" or "PROC" or "PROCEDURE" or "FUNCTION": DropObj(t); break;
            case "DROP" when k2 == "DATABASE": DropDb(t); break;
            case "DROP" when k2 == "INDEX": int on = t.FindIndex(x => x.Is("ON")); Query(on < 0 ? t : t.GetRange(0, on), sc); break;
            case "DROP" when k2 == "TABLE":
                Query(t, sc);
                if (t[j].Is("IF")) j += 2;
                var tn = TSql.Name(t, ref j);
                if (tn.Count < 3) Exec(c, "DELETE FROM __tsql_objects WHERE type = 'TR' AND parent = $a", tn[^1]);
                break;
            // ALTER DATABASE is accepted and changes nothing.
            case "ALTER" when k2 == "DATABASE": break;
            case "ALTER" when k2 == "TABLE": AlterTable(t, sc); break;
            case "WHILE": throw new SqlError("WHILE is not supported by the stand-in.");
            default: Query(t, sc); break;
        }
        return true;
    }

    SqliteCommand Cmd(List<Tok> t, Scope sc) {
        var cmd = c.CreateCommand();
        cmd.CommandText = Rewrite(t, sc, cmd);
        if (cmd.CommandText.Contains("sys_databases", OIC)) RefreshDbs();
        return cmd;
    }

    object Eval(List<Tok> expr, Scope sc) {
        var t = new List<Tok> { Tok.W("SELECT") }; t.AddRange(expr);
        using var cmd = Cmd(t, sc);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    void Query(List<Tok> t, Scope sc) {
        string k = t[0].U;
        ushort cur = k switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
        using (var cmd = Cmd(t, sc))
        using (var r = cmd.ExecuteReader()) {
            if (r.FieldCount > 0) { lastRows = Result(r); Done(cur == 0 ? (ushort)0xC1 : cur, lastRows); }
            else if (cur != 0) { lastRows = r.RecordsAffected; Done(cur, lastRows); }
        }
        if (k == "INSERT") {
            int j = t[1].Is("INTO") ? 2 : 1; var n = TSql.Name(t, ref j);
            string sch = n.Count >= 3 ? Attach(n[^3]) ?? "main" : "main";
            if (Scalar(c, $"SELECT sql FROM {Q(sch)}.sqlite_master WHERE type = 'table' AND name = $a COLLATE NOCASE", n[^1]) is string s && s.Contains("AUTOINCREMENT", OIC))
                lastId = Scalar(c, "SELECT last_insert_rowid()");
        }
    }

    void Done(ushort cur, long n) => w.Done(rpc ? (byte)0xFF : (byte)0xFD, (ushort)(noCount ? 1 : 0x11), cur, n);

    // Sends a result set; each column carries the SQL Server type declared for it, else one read from its values.
    long Result(SqliteDataReader r) {
        int n = r.FieldCount; var rows = new List<object[]>(); var decl = new string[n];
        while (r.Read()) {
            if (rows.Count == 0) for (int i = 0; i < n; i++) decl[i] = r.GetDataTypeName(i);
            var v = new object[n]; r.GetValues(v); rows.Add(v);
        }
        if (rows.Count == 0) for (int i = 0; i < n; i++) try { decl[i] = r.GetDataTypeName(i); } catch (InvalidOperationException) { }
        var ty = new Ty[n]; var names = new string[n];
        for (int i = 0; i < n; i++) { ty[i] = Kind(decl[i], rows, i); names[i] = r.GetName(i); }
        w.Result(names, ty, rows);
        return rows.Count;
    }

    static readonly Regex Iso = new(@"^\d{4}-\d\d-\d\d( \d\d:\d\d(:\d\d(\.\d+)?)?)?$");
    static Ty Kind(string decl, List<object[]> rows, int i) {
        switch (Regex.Replace(decl ?? "", @"\(.*", "").Trim().ToLowerInvariant()) {
            case "tinyint": return Ty.I1;
            case "smallint": return Ty.I2;
            case "int": return Ty.I4;
            case "bigint": return Ty.I8;
            case "bit": return Ty.Bit;
            case "datetime" or "smalldatetime" or "date": return Ty.Dt;
            case "datetime2" or "datetimeoffset": return Ty.Dt2;
            // Decimal, numeric and money columns are sent as float, so the client gets a
            // floating-point value, not an exact decimal or money.
            case "float" or "decimal" or "numeric" or "money" or "smallmoney" or "double": return Ty.Flt;
            case "varbinary" or "binary" or "image": return Ty.Bin;
            case "char" or "varchar" or "nchar" or "nvarchar" or "ntext" or "uniqueidentifier" or "sysname" or "xml": return Ty.Str;
        }
        bool s = false, f = false, b = false, big = false, dates = true;
        foreach (var row in rows)
            switch (row[i]) {
                case long l: big |= l < int.MinValue || l > int.MaxValue; dates = false; break;
                case double: f = true; dates = false; break;
                case string x: s = true; dates &= Iso.IsMatch(x); break;
                case byte[]: b = true; dates = false; break;
            }
        // With no declared type, a column whose non-null values are all text shaped like
        // yyyy-MM-dd, with an optional hh:mm[:ss[.fff]] time, is sent as datetime, though in SQL
        // Server a string stays a string.
        return s ? (dates ? Ty.Dt : Ty.Str) : b ? Ty.Bin : f ? Ty.Flt : big ? Ty.I8 : Ty.I4;
    }

    // SELECT @v = @v + expr, @w = expr FROM …: '@v = @v + …' adds up over the rows, other items keep the last row.
    void SelectAssign(List<Tok> t, Scope sc) {
        int from = t.Count;
        for (int d = 0, j = 1; j < t.Count; j++) {
            if (t[j].Sym("(")) d++; else if (t[j].Sym(")")) d--;
            else if (d == 0 && t[j].Is("FROM")) { from = j; break; }
        }
        var items = TSql.Split(t, 1, from); var sel = new List<Tok> { Tok.W("SELECT") }; var acc = new bool[items.Count];
        for (int i = 0; i < items.Count; i++) {
            var it = items[i]; var e = it.GetRange(2, it.Count - 2);
            if (e.Count > 2 && e[0].K == TK.Var && e[0].T.Equals(it[0].T, OIC) && e[1].Sym("+")) { acc[i] = true; e = e.GetRange(2, e.Count - 2); }
            if (i > 0) sel.Add(Tok.S(","));
            sel.AddRange(e);
        }
        sel.AddRange(t.GetRange(from, t.Count - from));
        using var cmd = Cmd(sel, sc);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            for (int i = 0; i < items.Count; i++) {
                var v = r.IsDBNull(i) ? null : r.GetValue(i); string n = items[i][0].T.TrimStart('@');
                sc.V[n] = acc[i] ? Add(sc.V.GetValueOrDefault(n), v) : v;
            }
    }

    static object Add(object a, object b) => a == null || b == null ? null : a is string || b is string ? Str(a) + Str(b)
        : a is long x && b is long y ? x + y : Convert.ToDouble(a, Inv) + Convert.ToDouble(b, Inv);

    void Execute(List<Tok> t, Scope sc) {
        int j = 1;
        if (t[j].Sym("(")) { Nested(Eval(t.GetRange(j + 1, TSql.Close(t, j) - j - 1), sc)); return; }
        if (t[j].K == TK.Var && j + 1 < t.Count && t[j + 1].Sym("=")) j += 2;
        string p = TSql.Name(t, ref j)[^1];
        // Only the first argument of sp_executesql is used: parameter definitions and values are
        // ignored and the statement runs with no variables, so any @variable in it fails as
        // undeclared, unlike SQL Server.
        if (p.Equals("sp_executesql", OIC)) Nested(Eval(TSql.Split(t, j, t.Count)[0], sc));
        else Proc(p);
    }

    void Nested(object sql) { if (sql != null) Run(Convert.ToString(sql, Inv), new Scope()); }

    static List<string> Names(List<Tok> t, ref int j) {
        if (t[j].Is("ALL")) { j++; return null; }
        var r = new List<string>();
        while (true) {
            r.Add(TSql.Name(t, ref j)[^1]);
            if (j < t.Count && t[j].Sym(",")) j++; else return r;
        }
    }

    void AlterTable(List<Tok> t, Scope sc) {
        int j = 2; var name = TSql.Name(t, ref j);
        if (j + 1 < t.Count && (t[j].Is("ENABLE") || t[j].Is("DISABLE")) && t[j + 1].Is("TRIGGER")) {
            bool off = t[j].Is("DISABLE"); j += 2;
            Toggle(name, off, Names(t, ref j));
        } else if (j + 1 < t.Count && t[j].Is("ADD") && !(t[j + 1].K == TK.Word && t[j + 1].U is "CONSTRAINT" or "PRIMARY" or "FOREIGN" or "UNIQUE" or "CHECK")) {
            foreach (var col in TSql.Split(t, j + 1, t.Count)) {
                var r = t.GetRange(0, j + 1); r.Add(Tok.W("COLUMN")); r.AddRange(Column(col, null));
                Query(r, sc);
            }
        } else Query(t, sc);
    }

    void Toggle(List<string> table, bool off, List<string> names) {
        var k = c; string tb = table[^1];
        if (ObjType(k, tb) != "U") throw new SqlError($"Cannot find the object \"{tb}\" because it does not exist or you do not have permissions.");
        if (names == null) Exec(k, "UPDATE __tsql_objects SET is_disabled = $a WHERE type = 'TR' AND parent = $b", off ? 1 : 0, tb);
        else foreach (var n in names)
            if (Exec(k, "UPDATE __tsql_objects SET is_disabled = $a WHERE type = 'TR' AND parent = $b AND name = $c", off ? 1 : 0, tb, n) == 0)
                throw new SqlError($"Cannot find the object \"{n}\" because it does not exist or you do not have permissions.");
    }

    // CREATE [OR ALTER] / ALTER TRIGGER, PROCEDURE, FUNCTION: recorded, never run.
    void CreateObject(Stmt s) {
        var t = s.T; bool alter = t[0].Is("ALTER"), orAlter = t[1].Is("OR"); int j = orAlter ? 3 : 1;
        string kind = t[j++].U, name = TSql.Name(t, ref j)[^1], parent = null, type = "P";
        if (kind == "TRIGGER") {
            if (j >= t.Count || !t[j].Is("ON")) throw new SqlError("Incorrect syntax: CREATE TRIGGER needs ON <table>.");
            j++; parent = TSql.Name(t, ref j)[^1]; type = "TR";
            if (ObjType(c, parent) is not ("U" or "V")) throw new SqlError($"Cannot find the object \"{parent}\" because it does not exist or you do not have permissions.");
        } else if (kind == "FUNCTION") {
            int r = t.FindIndex(j, x => x.Is("RETURNS"));
            type = r < 0 || r + 1 >= t.Count ? "FN" : t[r + 1].Is("TABLE") ? "IF" : t[r + 1].K == TK.Var ? "TF" : "FN";
        }
        var old = ObjType(c, name);
        if (old != null && (!alter && !orAlter || old is "U" or "V")) throw new SqlError($"There is already an object named '{name}' in the database.");
        if (old == null && alter) throw new SqlError($"Cannot alter '{name}' because it does not exist.");
        Exec(c, "DELETE FROM __tsql_objects WHERE name = $a", name);
        Exec(c, "INSERT INTO __tsql_objects(name, type, parent, is_disabled, body) VALUES ($a, $b, $c, 0, $d)", name, type, parent, s.Text);
    }

    void DropObj(List<Tok> t) {
        string what = t[1].U; int j = 2; bool ifx = t[j].Is("IF") && t[j + 1].Is("EXISTS");
        if (ifx) j += 2;
        string[] types = what == "TRIGGER" ? new[] { "TR" } : what == "FUNCTION" ? new[] { "FN", "IF", "TF" } : new[] { "P" };
        while (j < t.Count) {
            string n = TSql.Name(t, ref j)[^1];
            if (types.Contains(ObjType(c, n))) Exec(c, "DELETE FROM __tsql_objects WHERE name = $a", n);
            else if (!ifx) throw new SqlError($"Cannot drop the {what.ToLowerInvariant()} '{n}', because it does not exist or you do not have permission.");
            if (j < t.Count && t[j].Sym(",")) j++; else break;
        }
    }

    void CreateDb(string name) {
        if (FindDb(dir, name) != null) throw new SqlError($"Database '{name}' already exists. Choose a different database name.");
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new SqlError($"Invalid database name '{name}'.");
        Connect(Path.Combine(dir, name + ".db")).Dispose();
    }

    void DropDb(List<Tok> t) {
        int j = 2; bool ifx = t[j].Is("IF");
        if (ifx) j += 2;
        string n = t[j].T, f = FindDb(dir, n);
        if (f == null) { if (ifx) return; throw new SqlError($"Cannot drop the database '{n}', because it does not exist or you do not have permission."); }
        if (inUse.GetValueOrDefault(f) > 0) throw new SqlError($"Cannot drop database \"{n}\" because it is currently in use.");
        foreach (var x in new[] { "", "-wal", "-shm", "-journal" }) File.Delete(f + x);
    }

    void RefreshDbs() {
        Exec(c, "DELETE FROM temp.sys_databases");
        int i = 0;
        // Every database is listed ONLINE with state 0, and ids follow name order with master
        // first, not creation order as in SQL Server.
        foreach (var n in Directory.GetFiles(dir, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n.Equals("master", OIC) ? "" : n, StringComparer.OrdinalIgnoreCase))
            Exec(c, "INSERT INTO temp.sys_databases VALUES ($a, $b, 'ONLINE', 0)", n, ++i);
    }

    // ---- catalog functions
    // f on the connection to database db (the session's own, or one opened for the call); null when db does not exist.
    T On<T>(string db, Func<SqliteConnection, T> f) where T : class {
        if (db == "" || db.Equals(Db, OIC)) return f(c);
        var path = FindDb(dir, db);
        if (path == null) return null;
        using var k = Connect(path);
        return f(k);
    }

    static string ObjType(SqliteConnection k, string name) => Scalar(k, "SELECT CASE type WHEN 'table' THEN 'U' ELSE 'V' END FROM sqlite_master " +
        "WHERE type IN ('table', 'view') AND name = $a COLLATE NOCASE UNION ALL SELECT type FROM __tsql_objects WHERE name = $a", name) as string;

    /// <summary>
    /// Object ids are a hash of the upper-cased name, between 1000 and 1000 + 0x3FFFFFFF, so an
    /// object keeps its id when dropped and re-created and a name has the same id in every
    /// database, where SQL Server assigns ids as objects are created.
    /// </summary>
    static long Id(string n) {
        uint h = 2166136261;
        foreach (char ch in n.ToUpperInvariant()) h = (h ^ ch) * 16777619;
        return (h & 0x3FFFFFFF) + 1000;
    }

    object ObjectId(string name, string type) {
        if (name == null) return null;
        var p = TSql.SplitName(name); var t = On(p.Count >= 3 ? p[^3] : "", k => ObjType(k, p[^1]));
        return t == null || type != null && !t.Equals(type.Trim(), OIC) ? null : Id(p[^1]);
    }

    object ObjectName(object id) {
        if (id is not long v) return null;
        using var cmd = Command(c, "SELECT name FROM sqlite_master WHERE type IN ('table', 'view') UNION ALL SELECT name FROM __tsql_objects", Array.Empty<object>());
        using var r = cmd.ExecuteReader();
        while (r.Read()) if (Id(r.GetString(0)) == v) return r.GetString(0);
        return null;
    }

    object ColLength(string table, string col) {
        if (table == null || col == null) return null;
        var p = TSql.SplitName(table);
        if (On(p.Count >= 3 ? p[^3] : "", k => Scalar(k, "SELECT type FROM pragma_table_info($a) WHERE name = $b COLLATE NOCASE", p[^1], col) as string) is not string ty) return null;
        var m = Regex.Match(ty, @"^\s*(\w+)\s*(?:\(\s*(\d+))?");
        int n = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, Inv) : -1;
        // Types not listed, decimal and numeric among them, give 16, where SQL Server sizes
        // decimal and numeric by their precision.
        return m.Groups[1].Value.ToLowerInvariant() switch {
            "tinyint" or "bit" => 1, "smallint" => 2, "int" or "integer" or "real" or "smalldatetime" => 4,
            "bigint" or "float" or "datetime" or "datetime2" or "money" => 8, "date" => 3, "uniqueidentifier" => 16,
            "nvarchar" or "nchar" => n < 0 ? -1 : 2 * n, "varchar" or "char" or "varbinary" or "binary" => n, _ => 16 };
    }

    static SqliteCommand Command(SqliteConnection k, string sql, object[] a) {
        var cmd = k.CreateCommand(); cmd.CommandText = sql;
        for (int i = 0; i < a.Length; i++) cmd.Parameters.AddWithValue("$" + (char)('a' + i), a[i] ?? DBNull.Value);
        return cmd;
    }

    static int Exec(SqliteConnection k, string sql, params object[] a) { using var cmd = Command(k, sql, a); return cmd.ExecuteNonQuery(); }

    static object Scalar(SqliteConnection k, string sql, params object[] a) {
        using var cmd = Command(k, sql, a);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    void Close() {
        if (c == null) return;
        c.Dispose();
        inUse.AddOrUpdate(file, 0, (_, v) => v - 1);
    }

    public void Dispose() => Close();
}
