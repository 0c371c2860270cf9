// SQL Server stand-in for this project's tests and tries (stubs/SqlServerStandIn), not a T-SQL engine:
// the light T-SQL → SQLite rewriting of one statement: [dbo]. and db.dbo. prefixes, sys.* and
// INFORMATION_SCHEMA.* views, TOP n, CONVERT/CAST, (MAX), OUTPUT INSERTED.x, table hints, string '+',
// variables as parameters, and CREATE TABLE column definitions (IDENTITY, DEFAULT, collation).
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

sealed partial class Engine {
    static readonly HashSet<string> Bound = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT", "FROM", "WHERE", "AND", "OR", "THEN", "ELSE", "WHEN", "END", "AS", "ON", "SET", "VALUES", "IN", "NOT", "LIKE",
        "IS", "BY", "CASE", "RETURNING", "LIMIT", "HAVING", "JOIN", "UNION", "ORDER", "GROUP" };
    static readonly HashSet<string> StrFn = new(StringComparer.OrdinalIgnoreCase) {
        "QUOTENAME", "OBJECT_NAME", "UPPER", "LOWER", "LTRIM", "RTRIM", "TRIM", "REPLACE", "SUBSTRING", "CHAR", "NCHAR", "DB_NAME", "NEWID" };
    static readonly HashSet<string> Hints = new(StringComparer.OrdinalIgnoreCase) {
        "NOLOCK", "ROWLOCK", "UPDLOCK", "READPAST", "HOLDLOCK", "TABLOCK", "TABLOCKX", "PAGLOCK", "READUNCOMMITTED", "XLOCK" };
    static readonly HashSet<string> TextTypes = new(StringComparer.OrdinalIgnoreCase) {
        "char", "varchar", "nchar", "nvarchar", "text", "ntext", "sysname", "uniqueidentifier", "xml" };

    string Rewrite(List<Tok> src, Scope sc, SqliteCommand cmd) {
        var t = new List<Tok>(src);
        for (int i = 0; i < t.Count; i++) {
            var x = t[i]; var nx = i + 1 < t.Count ? t[i + 1] : null; bool call = nx != null && nx.Sym("(");
            if (x.Name && nx != null && nx.Sym(".")) {
                if (x.T.Equals("sys", OIC) || x.T.Equals("INFORMATION_SCHEMA", OIC)) {
                    if (i + 2 < t.Count && t[i + 2].Name) {
                        t[i] = Tok.W(x.T.ToLowerInvariant() + "_" + t[i + 2].T.ToLowerInvariant()); t.RemoveRange(i + 1, 2);
                        if (i >= 2 && t[i - 1].Sym(".") && t[i - 2].Name) { t.RemoveRange(i - 2, 2); i -= 2; }
                    }
                } else if (!(i > 0 && t[i - 1].Sym("."))) {
                    bool dbo = i + 3 < t.Count && t[i + 2].Name && t[i + 2].T.Equals("dbo", OIC) && t[i + 3].Sym(".");
                    if (dbo || i + 2 < t.Count && t[i + 2].Sym(".")) {
                        t.RemoveRange(i + 2, dbo ? 2 : 1);
                        string sch = Attach(x.T);
                        if (sch == null) { t.RemoveRange(i, 2); i--; } else t[i] = new Tok(TK.QId, sch);
                    } else if (x.T.Equals("dbo", OIC)) { t.RemoveRange(i, 2); i--; }
                }
                continue;
            }
            // In this chain, table hints and WITH (option = value) lists are removed, so NOLOCK,
            // UPDLOCK and the like change no locking, and CLUSTERED, NONCLUSTERED and filegroup
            // clauses are dropped.
            if (x.Is("ISNULL") && call) t[i] = Tok.W("IFNULL");
            else if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED")) t.RemoveAt(i--);
            else if (x.Is("TEXTIMAGE_ON") || x.Is("ON") && nx != null && nx.Name && nx.T.Equals("PRIMARY", OIC) && !(i + 2 < t.Count && t[i + 2].Is("KEY")))
                t.RemoveRange(i--, 2);
            else if (x.Is("WITH") && call && i + 2 < t.Count && (Hints.Contains(t[i + 2].T) || i + 3 < t.Count && t[i + 3].Sym("=")))
                { t.RemoveRange(i, TSql.Close(t, i + 1) - i + 1); i--; }
            else if (x.Sym("(") && nx != null && nx.Is("MAX") && i + 2 < t.Count && t[i + 2].Sym(")") && i > 0 && t[i - 1].Name)
                t.RemoveRange(i--, 3);
            else if (x.Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT"))) {
                var n = t[i + (call ? 2 : 1)]; t.RemoveRange(i, call ? 4 : 2);
                int j = i;
                for (int d = 0; j < t.Count; j++) { if (t[j].Sym("(")) d++; else if (t[j].Sym(")") && d-- == 0) break; }
                t.InsertRange(j, new[] { Tok.W("LIMIT"), n }); i--;
            } else if (x.Is("CONVERT") && call) {
                // Only the type and value are kept: a third style argument of CONVERT is dropped,
                // where SQL Server formats by it.
                int c = TSql.Close(t, i + 1); var p = TSql.Split(t, i + 2, c);
                var r = new List<Tok> { Tok.W("CAST"), Tok.S("(") }; r.AddRange(p[1]); r.Add(Tok.W("AS")); r.AddRange(p[0]); r.Add(Tok.S(")"));
                t.RemoveRange(i, c - i + 1); t.InsertRange(i, r); i--;
            } else if (x.Is("CAST") && call) {
                int c = TSql.Close(t, i + 1), a = c - 1;
                while (a > i && !t[a].Is("AS")) a--;
                // Date casts go through __DT, which converts only text (numbers pass unchanged,
                // unlike SQL Server) and always yields DateFormat, so CAST(x AS date) keeps a
                // midnight time.
                if (a > i && t[a + 1].T.ToLowerInvariant() is "datetime" or "datetime2" or "date" or "smalldatetime") { t.RemoveRange(a, c - a); t[i] = Tok.W("__DT"); }
            } else if (x.Is("OUTPUT")) {
                int j = i + 1;
                for (int d = 0; j < t.Count; j++) {
                    if (t[j].Sym("(")) d++; else if (t[j].Sym(")")) d--;
                    else if (d == 0 && (t[j].Is("VALUES") || t[j].Is("SELECT") || t[j].Is("DEFAULT") || t[j].Is("WHERE") || t[j].Is("FROM"))) break;
                }
                var cols = new List<Tok> { Tok.W("RETURNING") };
                // OUTPUT becomes RETURNING without the INSERTED. and DELETED. prefixes; SQLite
                // returns rows as changed, so DELETED.x in an UPDATE gives the new value, not the
                // old one SQL Server returns.
                for (int m = i + 1; m < j; m++) if (!((t[m].Is("INSERTED") || t[m].Is("DELETED")) && t[m + 1].Sym("."))) cols.Add(t[m]); else m++;
                t.RemoveRange(i, j - i); t.AddRange(cols); i--;
            }
        }
        // T-SQL '+' joins strings: a '+' chain holding a string operand becomes '||'.
        for (int k = 0; k < t.Count; k++) {
            if (!t[k].Sym("+")) continue;
            int l = k - 1, r = k + 1; bool str = false;
            while (l >= 0) { if (t[l].Sym(")")) { l = TSql.Open(t, l) - 1; continue; } if (t[l].Sym("(") || IsBound(t[l])) break; l--; }
            while (r < t.Count) { if (t[r].Sym("(")) { r = TSql.Close(t, r) + 1; continue; } if (t[r].Sym(")") || IsBound(t[r])) break; r++; }
            for (int m = l + 1; m < r && !str; m++) {
                if (t[m].Sym("(")) {
                    int c = TSql.Close(t, m);
                    str = m > 0 && t[m - 1].K == TK.Word && (StrFn.Contains(t[m - 1].T) || t[m - 1].Is("CAST") && t.GetRange(m, c - m).FindLastIndex(y => y.Is("AS")) is int a && a >= 0
                        && (t[m + a + 1].T.Contains("CHAR", OIC) || t[m + a + 1].T.Contains("TEXT", OIC)));
                    m = c;
                } else str = t[m].K == TK.Str || t[m].K == TK.Var && sc.Get(t[m].T) is string;
            }
            if (str) for (int m = l + 1; m < r; m++) { if (t[m].Sym("(")) m = TSql.Close(t, m); else if (t[m].Sym("+")) t[m] = Tok.S("||"); }
        }
        // SQL Server names a plain column of the select list as it is written there.
        if (t.Count > 1 && t[0].Is("SELECT")) {
            var items = new List<(int, int)>();
            for (int j = 1, s = 1, d = 0; j <= t.Count; j++) {
                bool end = j == t.Count || d == 0 && t[j].K == TK.Word && t[j].U is "FROM" or "WHERE" or "ORDER" or "LIMIT" or "UNION" or "GROUP";
                if (end || d == 0 && t[j].Sym(",")) { items.Add((s, j)); s = j + 1; if (end) break; }
                if (t[j].Sym("(")) d++; else if (t[j].Sym(")")) d--;
            }
            for (int m = items.Count - 1; m >= 0; m--) {
                var (a, e) = items[m];
                if (e - a == 1 && t[a].Name || e - a == 3 && t[a].Name && t[a + 1].Sym(".") && t[a + 2].Name) t.InsertRange(e, new[] { Tok.W("AS"), new Tok(TK.QId, t[e - 1].T) });
            }
        }
        var sb = new StringBuilder(); Tok prev = null; var pn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var y in t) {
            string s = y.K switch {
                TK.Word => y.T.StartsWith('#') ? "[" + y.T + "]" : y.T,
                TK.QId => Q(y.T),
                TK.Str => "'" + y.T.Replace("'", "''") + "'",
                TK.Num when y.T.StartsWith("0x", OIC) => "X'" + (y.T.Length % 2 == 1 ? "0" : "") + y.T[2..] + "'",
                TK.Var => Param(y.T, sc, cmd, pn),
                _ => y.T
            };
            if (prev != null && !y.Sym(".") && !prev.Sym(".")) sb.Append(' ');
            sb.Append(s); prev = y;
        }
        return sb.ToString();
    }

    static bool IsBound(Tok x) => x.K == TK.Sym ? x.T is "," or "=" or "<" or ">" or "<>" or "!=" or ">=" or "<=" or ";" : x.K == TK.Word && Bound.Contains(x.T);

    static string Q(string n) => n.Contains(']') ? "\"" + n.Replace("\"", "\"\"") + "\"" : "[" + n + "]";

    string Param(string v, Scope sc, SqliteCommand cmd, Dictionary<string, string> pn) {
        // @@IDENTITY is answered with SCOPE_IDENTITY here.
        if (v.StartsWith("@@")) return v.ToUpperInvariant() switch {
            "@@TRANCOUNT" => tranCount.ToString(Inv), "@@ROWCOUNT" => lastRows.ToString(Inv), "@@IDENTITY" => "SCOPE_IDENTITY()",
            _ => throw new SqlError(v + " is not supported by the stand-in.") };
        if (pn.TryGetValue(v, out var p)) return p;
        if (!sc.V.TryGetValue(v.TrimStart('@'), out var val)) throw new SqlError($"Must declare the scalar variable \"{v}\".");
        pn[v] = p = "@p" + pn.Count;
        cmd.Parameters.AddWithValue(p, val ?? DBNull.Value);
        return p;
    }

    // The schema name of a database named in a three-part name (attached on first use), null for the current one.
    string Attach(string db) {
        if (db == "" || db.Equals(Db, OIC)) return null;
        if (attached.Add(db)) {
            try { Exec(c, "ATTACH DATABASE $a AS " + Q(db), FindDb(dir, db) ?? throw new SqlError($"Database '{db}' does not exist. Make sure that the name is entered correctly.")); }
            catch { attached.Remove(db); throw; }
        }
        return db;
    }

    static List<Tok> CreateTable(List<Tok> t) {
        int open = t.FindIndex(x => x.Sym("(")), close = TSql.Close(t, open);
        var items = TSql.Split(t, open + 1, close);
        string id = items.FirstOrDefault(it => it.Any(x => x.Is("IDENTITY")))?[0].T;
        var r = t.GetRange(0, open + 1);
        foreach (var it in items) {
            var d = Column(it, id);
            if (d == null) continue;
            if (r.Count > open + 1) r.Add(Tok.S(","));
            r.AddRange(d);
        }
        r.Add(Tok.S(")"));
        return r;
    }

    // One column (or table constraint) of CREATE TABLE / ALTER TABLE ADD made fit for SQLite: the IDENTITY
    // column becomes INTEGER PRIMARY KEY AUTOINCREMENT (another primary key turns UNIQUE), text columns
    // compare case-insensitively, DEFAULT gets its parentheses; null drops the item.
    static List<Tok> Column(List<Tok> it, string id) {
        var r = new List<Tok>();
        if (it[0].K == TK.Word && it[0].U is "CONSTRAINT" or "PRIMARY" or "UNIQUE" or "FOREIGN" or "CHECK" or "INDEX") {
            int pk = it.FindIndex(x => x.Is("PRIMARY"));
            if (id == null || pk < 0) return it;
            int o = it.FindIndex(pk, x => x.Sym("("));
            var cols = TSql.Split(it, o + 1, TSql.Close(it, o));
            if (cols.Count == 1 && cols[0][0].T.Equals(id, OIC)) return null;
            r.AddRange(it); r[pk] = Tok.W("UNIQUE"); r.RemoveAt(pk + 1);
            return r;
        }
        bool isId = it.Any(x => x.Is("IDENTITY"));
        string type = it[1].T; int j = 2;
        r.Add(it[0]);
        // IDENTITY(seed, increment) is not kept: the column numbers like SQLite AUTOINCREMENT,
        // from 1 in steps of 1.
        if (isId) r.AddRange(new[] { Tok.W("INTEGER"), Tok.W("PRIMARY"), Tok.W("KEY"), Tok.W("AUTOINCREMENT") });
        else r.Add(Tok.W(type));
        if (j < it.Count && it[j].Sym("(")) { int c = TSql.Close(it, j); if (!isId) r.AddRange(it.GetRange(j, c - j + 1)); j = c + 1; }
        for (; j < it.Count; j++) {
            var x = it[j];
            if (x.Is("IDENTITY")) { if (j + 1 < it.Count && it[j + 1].Sym("(")) j = TSql.Close(it, j + 1); }
            else if (x.Is("ROWGUIDCOL")) { }
            else if (x.Is("COLLATE")) j++;
            else if (x.Is("CONSTRAINT") && isId && j + 2 < it.Count && it[j + 2].Is("PRIMARY")) j++;
            else if (x.Is("PRIMARY") && (isId || id != null)) { j++; if (!isId) r.Add(Tok.W("UNIQUE")); }
            else if (x.Is("DEFAULT") && j + 1 < it.Count && !it[j + 1].Sym("(")) {
                int e = j + 1;
                if (it[e].Sym("-") || it[e].Sym("+")) e++;
                if (e + 1 < it.Count && it[e + 1].Sym("(")) e = TSql.Close(it, e + 1);
                r.Add(x); r.Add(Tok.S("(")); r.AddRange(it.GetRange(j + 1, e - j)); r.Add(Tok.S(")")); j = e;
            } else r.Add(x);
        }
        // Any COLLATE clause was skipped above, so even a case-sensitive collation compares
        // case-insensitively here, and NOCASE folds only ASCII letters.
        if (!isId && TextTypes.Contains(type)) { r.Add(Tok.W("COLLATE")); r.Add(Tok.W("NOCASE")); }
        return r;
    }
}
