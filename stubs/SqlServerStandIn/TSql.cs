// SQL Server stand-in for this project's tests and tries (stubs/SqlServerStandIn), not a T-SQL engine:
// the lexer and statement splitter of the T-SQL the project sends. Statements need no ';' (the next
// statement keyword ends one); IF / ELSE / BEGIN…END nest; CREATE TRIGGER/PROCEDURE/FUNCTION takes the
// rest of the batch, as SQL Server wants them alone in their batch.
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Lex turns batch text into tokens and Parse groups them into Stmt nodes. The other helpers then
/// read those tokens by position. Few syntax errors are raised, for unclosed quotes, parentheses
/// and BEGIN blocks, missing names and a stray ELSE or END, while SQL Server checks the full
/// grammar.
/// </summary>
enum TK { Word, QId, Str, Num, Var, Sym }

sealed class Tok {
    public TK K; public string T; public int Pos;
    public Tok(TK k, string t, int pos = 0) { K = k; T = t; Pos = pos; }
    public bool Is(string w) => K == TK.Word && string.Equals(T, w, StringComparison.OrdinalIgnoreCase);
    public bool Sym(string s) => K == TK.Sym && T == s;
    public bool Name => K == TK.Word || K == TK.QId;
    public string U => T.ToUpperInvariant();
    public static Tok W(string w) => new(TK.Word, w);
    public static Tok S(string s) => new(TK.Sym, s);
}

sealed class SqlError : Exception { public SqlError(string m) : base(m) { } }

sealed class Stmt { public string Kind, Text; public List<Tok> T; public Stmt A, B; public List<Stmt> Body; }

static class TSql {
    public static List<Tok> Lex(string s) {
        var r = new List<Tok>(); int i = 0, n = s.Length;
        while (i < n) {
            char c = s[i]; int st = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            // An unclosed block comment runs to the end of the batch without error here, unlike
            // SQL Server, which reports a missing end comment mark.
            if (c == '/' && i + 1 < n && s[i + 1] == '*') {
                int d = 0;
                do {
                    if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { d++; i += 2; }
                    else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { d--; i += 2; }
                    else i++;
                } while (d > 0 && i < n);
                continue;
            }
            // The N prefix is dropped, so N'…' and '…' give the same string token. SQL Server
            // types the first as nvarchar and the second as varchar.
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            // Double quotes always delimit identifiers, as under QUOTED_IDENTIFIER ON. A session
            // that sets it OFF still gets identifiers here, where SQL Server would read string
            // literals.
            if (c == '\'' || c == '[' || c == '"') {
                char close = c == '[' ? ']' : c; var sb = new StringBuilder(); i++;
                while (true) {
                    if (i >= n) throw new SqlError("Unclosed quotation mark after the character string '" + sb + "'.");
                    if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                    sb.Append(s[i++]);
                }
                r.Add(new Tok(c == '\'' ? TK.Str : TK.QId, sb.ToString(), st)); continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1]))) {
                if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X')) { i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++; }
                else {
                    while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i + 1 < n && (s[i] == 'e' || s[i] == 'E') && (char.IsDigit(s[i + 1]) || s[i + 1] is '-' or '+')) { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                }
                r.Add(new Tok(TK.Num, s[st..i], st)); continue;
            }
            if (c == '@' || c == '_' || c == '#' || char.IsLetter(c)) {
                i++; while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '#' or '$' or '@')) i++;
                r.Add(new Tok(c == '@' ? TK.Var : TK.Word, s[st..i], st)); continue;
            }
            string two = i + 1 < n ? s.Substring(i, 2) : "";
            int len = two is "<>" or "!=" or ">=" or "<=" or "||" or "!<" or "!>" ? 2 : 1;
            r.Add(new Tok(TK.Sym, s.Substring(i, len), st)); i += len;
        }
        return r;
    }

    static readonly HashSet<string> Starts = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT", "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "DECLARE", "SET", "EXEC", "EXECUTE", "IF", "BEGIN",
        "PRINT", "USE", "RETURN", "ENABLE", "DISABLE", "COMMIT", "ROLLBACK", "SAVE", "GO", "RAISERROR", "THROW", "TRUNCATE", "WHILE" };
    static readonly HashSet<string> Joins = new(StringComparer.OrdinalIgnoreCase) { "UNION", "ALL", "EXCEPT", "INTERSECT", "ON", "FOR", "AFTER", "OF", "AS", "INSTEAD" };

    public static List<Stmt> Parse(string src) {
        var t = Lex(src); int i = 0; var list = new List<Stmt>();
        for (var s = One(t, src, ref i); s != null; s = One(t, src, ref i)) list.Add(s);
        return list;
    }

    static Stmt One(List<Tok> t, string src, ref int i) {
        while (i < t.Count && t[i].Sym(";")) i++;
        if (i >= t.Count) return null;
        var k = t[i];
        if (k.Is("IF")) {
            int s = ++i; i = Scan(t, i, null);
            var st = new Stmt { Kind = "IF", T = t.GetRange(s, i - s) };
            st.A = One(t, src, ref i) ?? throw new SqlError("Incorrect syntax near the end of the batch.");
            while (i < t.Count && t[i].Sym(";")) i++;
            if (i < t.Count && t[i].Is("ELSE")) { i++; st.B = One(t, src, ref i); }
            return st;
        }
        if (k.Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION") || t[i + 1].Is("DISTRIBUTED")))) {
            i++; var b = new Stmt { Kind = "BLOCK", Body = new() };
            while (true) {
                while (i < t.Count && t[i].Sym(";")) i++;
                if (i >= t.Count) throw new SqlError("Incorrect syntax: BEGIN without END.");
                if (t[i].Is("END")) { i++; return b; }
                b.Body.Add(One(t, src, ref i));
            }
        }
        int j = i + (i + 2 < t.Count && t[i + 1].Is("OR") && t[i + 2].Is("ALTER") ? 3 : 1);
        if ((k.Is("CREATE") || k.Is("ALTER")) && j < t.Count && (t[j].Is("TRIGGER") || t[j].Is("PROC") || t[j].Is("PROCEDURE") || t[j].Is("FUNCTION"))) {
            var st = new Stmt { Kind = "OBJ", T = t.GetRange(i, t.Count - i), Text = src[k.Pos..] };
            i = t.Count; return st;
        }
        if (k.Is("ELSE") || k.Is("END")) throw new SqlError($"Incorrect syntax near '{k.T}'.");
        int s0 = i; i = Scan(t, i + 1, k.U);
        return new Stmt { Kind = "SQL", T = t.GetRange(s0, i - s0) };
    }

    // Where the statement begun by kw (or an IF condition, kw null) that goes on at j ends.
    static int Scan(List<Tok> t, int j, string kw) {
        int depth = 0, cas = 0; bool seen = false;
        for (; j < t.Count; j++) {
            var x = t[j];
            if (x.K == TK.Sym) {
                if (x.T == "(") depth++; else if (x.T == ")") depth--; else if (x.T == ";" && depth == 0 && cas == 0) return j;
                continue;
            }
            if (x.K != TK.Word || depth > 0) continue;
            string u = x.U;
            if (u == "CASE") { cas++; continue; }
            if (u == "END") { if (cas > 0) { cas--; continue; } return j; }
            if (cas > 0) continue;
            if (u == "ELSE") return j;
            if (kw == "INSERT" && u == "VALUES") seen = true;
            if (!Starts.Contains(u)) continue;
            if (kw == null) return j;
            var p = t[j - 1];
            if (kw == "SET" && (p.Is("ON") || p.Is("OFF"))) return j;
            if (p.Sym(",") || p.K == TK.Word && (Joins.Contains(p.T) || u == "IF" && p.U is "TABLE" or "TRIGGER" or "PROC" or "PROCEDURE" or "FUNCTION" or "VIEW" or "INDEX" or "DATABASE")) continue;
            if (!seen && (kw == "INSERT" && u == "SELECT" || kw == "UPDATE" && u == "SET" || kw == "WITH" && u is "SELECT" or "INSERT" or "UPDATE" or "DELETE" || kw == "ALTER" && u is "DROP" or "ENABLE" or "DISABLE" or "SET")) { seen = true; continue; }
            return j;
        }
        return j;
    }

    public static int Close(List<Tok> t, int open) {
        for (int d = 0, j = open; j < t.Count; j++) {
            if (t[j].Sym("(")) d++;
            else if (t[j].Sym(")") && --d == 0) return j;
        }
        throw new SqlError("Incorrect syntax: missing ')'.");
    }

    public static int Open(List<Tok> t, int close) {
        for (int d = 0, j = close; j >= 0; j--) {
            if (t[j].Sym(")")) d++;
            else if (t[j].Sym("(") && --d == 0) return j;
        }
        throw new SqlError("Incorrect syntax: missing '('.");
    }

    // Splits t[from..to) at the commas outside parentheses.
    public static List<List<Tok>> Split(List<Tok> t, int from, int to) {
        var r = new List<List<Tok>> { new() };
        for (int d = 0, j = from; j < to; j++) {
            if (t[j].Sym("(")) d++; else if (t[j].Sym(")")) d--;
            if (d == 0 && t[j].Sym(",")) r.Add(new()); else r[^1].Add(t[j]);
        }
        return r;
    }

    // Reads a one- to three-part name at j; returns its parts ("" for an empty part) and moves j past it.
    public static List<string> Name(List<Tok> t, ref int j) {
        var p = new List<string>();
        while (j < t.Count) {
            if (t[j].Name) { p.Add(t[j].T); j++; } else p.Add("");
            if (j < t.Count && t[j].Sym(".")) j++; else break;
        }
        if (p.Count == 0 || p[^1] == "") throw new SqlError("Incorrect syntax: object name expected.");
        return p;
    }

    // '[db].[dbo].[x]', 'dbo.x', 'x' as parts, brackets removed.
    public static List<string> SplitName(string s) {
        var p = new List<string>(); var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++) {
            if (s[i] == '[') { int e = s.IndexOf(']', i); if (e < 0) e = s.Length; sb.Append(s, i + 1, e - i - 1); i = e; }
            else if (s[i] == '.') { p.Add(sb.ToString()); sb.Clear(); }
            else if (s[i] != '"') sb.Append(s[i]);
        }
        p.Add(sb.ToString().Trim());
        return p;
    }
}
