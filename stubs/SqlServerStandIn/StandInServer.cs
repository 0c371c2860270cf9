// SQL Server stand-in for this project's tests and tries (stubs/SqlServerStandIn), not a T-SQL engine:
// the TDS 7.4 side that System.Data.SqlClient needs with Encrypt=false (PRELOGIN answered without
// encryption, LOGIN7 with one SQL login, SQL batches, RPC sp_executesql, transaction manager requests,
// RESETCONNECTION, attention). Listens on 127.0.0.1 only; one thread and one Engine per connection.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Each accepted connection runs a Session that reads TDS messages, passes statements to an Engine
/// and answers with tokens built in a Reply. Several values a client sees are fixed in this stub
/// rather than coming from a real server, such as the SPID, the error server name and line, and the
/// column types.
/// </summary>
public sealed class StandInServer : IDisposable {
    readonly int port; TcpListener listener;
    readonly ConcurrentDictionary<TcpClient, byte> clients = new();
    internal readonly string Dir, User, Password;
    public int Port { get; private set; }

    public StandInServer(int port, string dataDir, string user, string password) {
        this.port = port; Dir = Path.GetFullPath(dataDir); User = user; Password = password;
    }

    public void Start() {
        Directory.CreateDirectory(Dir);
        if (Engine.FindDb(Dir, "master") == null) Engine.Connect(Path.Combine(Dir, "master.db")).Dispose();
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true, Name = "sql-standin" }.Start();
    }

    void Accept() {
        while (true) {
            TcpClient cl;
            try { cl = listener.AcceptTcpClient(); } catch (Exception) { return; }
            clients[cl] = 0;
            new Thread(() => {
                try { new Session(this, cl.GetStream()).Run(); }
                catch (Exception) { }
                finally { clients.TryRemove(cl, out _); cl.Dispose(); }
            }) { IsBackground = true }.Start();
        }
    }

    public void Dispose() {
        listener?.Stop();
        foreach (var cl in clients.Keys) cl.Dispose();
    }
}

sealed class Session {
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS
    readonly StandInServer srv; readonly Stream s; int packetSize = 4096; Engine db;

    public Session(StandInServer srv, Stream s) { this.srv = srv; this.s = s; }

    public void Run() {
        try {
            while (Read(out byte type, out byte status) is byte[] m) {
                var w = new Reply();
                if (type == 0x12) { Send(PreLogin()); continue; }
                if (type == 0x10) {
                    if (Login(m, w)) continue;
                    Send(w.ToArray()); return;
                }
                if (db == null) return;
                bool rpc = type == 3;
                try {
                    if ((status & 0x18) != 0) { db.Reset((status & 0x10) != 0); w.Env(18, Array.Empty<byte>(), Array.Empty<byte>()); }
                    if (type == 6) { w.Done(0xFD, 0x20, 0, 0); Send(w.ToArray()); continue; }
                    if (type == 1) { int h = (int)U32(m, 0); db.Batch(Encoding.Unicode.GetString(m, h, m.Length - h), null, w, false); }
                    else if (rpc) Rpc(m, w);
                    else if (type == 0x0E) Tran(m, w);
                    else return;
                } catch (Exception e) { w.Error(e.Message); }
                w.Finish(rpc);
                Send(w.ToArray());
            }
        } finally { db?.Dispose(); }
    }

    byte[] PreLogin() {
        // VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS off
        var opts = new (byte, byte[])[] { (0, new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (4, new byte[] { 0 }) };
        var ms = new MemoryStream(); int off = opts.Length * 5 + 1;
        foreach (var (t, d) in opts) { ms.WriteByte(t); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off); ms.WriteByte(0); ms.WriteByte((byte)d.Length); off += d.Length; }
        ms.WriteByte(0xFF);
        foreach (var (_, d) in opts) ms.Write(d);
        return ms.ToArray();
    }

    bool Login(byte[] m, Reply w) {
        string Str(int p) => Encoding.Unicode.GetString(m, U16(m, p), U16(m, p + 2) * 2);
        var pw = new byte[U16(m, 46) * 2];
        Array.Copy(m, U16(m, 44), pw, 0, pw.Length);
        for (int i = 0; i < pw.Length; i++) { int x = pw[i] ^ 0xA5; pw[i] = (byte)((x << 4 | x >> 4) & 0xFF); }
        string user = Str(40), dbName = Str(68);
        if (dbName == "") dbName = "master";
        if (!user.Equals(srv.User, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pw) != srv.Password) {
            w.Error($"Login failed for user '{user}'.", 18456, 14); w.Done(0xFD, 2, 0, 0); return false;
        }
        if (Engine.FindDb(srv.Dir, dbName) == null) {
            w.Error($"Cannot open database \"{dbName}\" requested by the login. The login failed.", 4060, 11); w.Done(0xFD, 2, 0, 0); return false;
        }
        db = new Engine(srv.Dir, dbName);
        int size = (int)U32(m, 8);
        w.EnvStr(1, db.Db, "master");
        w.Env(7, Collation, Array.Empty<byte>());
        var prog = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        var ack = new MemoryStream();
        ack.WriteByte(1); ack.Write(new byte[] { 0x74, 0, 0, 4 }); ack.WriteByte((byte)(prog.Length / 2)); ack.Write(prog); ack.Write(new byte[] { 16, 0, 0x0F, 0xA0 });
        w.Raw(0xAD, ack.ToArray());
        if (size >= 512 && size <= 32767) { w.EnvStr(4, size.ToString(CultureInfo.InvariantCulture), packetSize.ToString(CultureInfo.InvariantCulture)); }
        w.Done(0xFD, 0, 0, 0);
        Send(w.ToArray());
        if (size >= 512 && size <= 32767) packetSize = size;
        return true;
    }

    void Rpc(byte[] m, Reply w) {
        int p = (int)U32(m, 0), nl = U16(m, p); p += 2;
        string proc;
        // Only procedure id 10 is mapped to a name here; other ids become "#" plus the number. SQL
        // Server also accepts sp_prepare (11), sp_execute (12), sp_prepexec (13), the cursor
        // procedures and others by id.
        if (nl == 0xFFFF) { int id = U16(m, p); p += 2; proc = id == 10 ? "sp_executesql" : "#" + id; }
        else { proc = Encoding.Unicode.GetString(m, p, nl * 2); p += nl * 2; }
        p += 2;
        var vals = new List<(string, object)>();
        // Reading stops at the first batch separator, so only the first RPC in a message is run.
        // SQL Server runs each RPC of a batched request in turn.
        while (p < m.Length && m[p] != 0xFF && m[p] != 0x80) {
            // The parameter status flags byte is skipped, so output parameters get no RETURNVALUE
            // token back, unlike with SQL Server.
            int n = m[p++]; string name = Encoding.Unicode.GetString(m, p, n * 2); p += n * 2 + 1;
            vals.Add((name, Value(m, ref p)));
        }
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) { db.Proc(proc); return; }
        var prms = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, v) in vals.Skip(2)) prms[name.TrimStart('@')] = v;
        db.Batch(vals.Count > 0 ? vals[0].Item2 as string ?? "" : "", prms, w, true);
    }

    void Tran(byte[] m, Reply w) {
        int p = (int)U32(m, 0), req = U16(m, p); p += 2;
        string Name() { int n = m[p++]; var r = Encoding.Unicode.GetString(m, p, n); p += n; return r; }   // length in bytes here
        // The isolation level byte of a begin-transaction request is skipped and not applied,
        // whereas SQL Server sets that level for the new transaction.
        if (req == 5) p++;
        string name = req is 5 or 7 or 8 or 9 ? Name() : "";
        db.Tran(w, req, name, req is 7 or 8 && p < m.Length && m[p] != 0);
    }

    // One RPC parameter value (TYPE_INFO then data) as a value for SQLite: long, double, string, byte[] or null.
    static object Value(byte[] m, ref int p) {
        byte t = m[p++];
        switch (t) {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: {
                p++; int len = m[p++], o = p; p += len;
                if (len == 0) return null;
                return t switch {
                    0x26 => len switch { 1 => (long)m[o], 2 => (long)BitConverter.ToInt16(m, o), 4 => (long)BitConverter.ToInt32(m, o), _ => BitConverter.ToInt64(m, o) },
                    0x68 => m[o] != 0 ? 1L : 0L,
                    0x6D => len == 4 ? (double)BitConverter.ToSingle(m, o) : BitConverter.ToDouble(m, o),
                    0x6F => (len == 4 ? new DateTime(1900, 1, 1).AddDays(U16(m, o)).AddMinutes(U16(m, o + 2))
                        : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, o)).AddMilliseconds(Math.Round(U32(m, o + 4) * 10 / 3.0))).ToString(Engine.DateFormat, CultureInfo.InvariantCulture),
                    0x6E => (len == 4 ? BitConverter.ToInt32(m, o) : (long)BitConverter.ToInt32(m, o) << 32 | U32(m, o + 4)) / 10000.0,
                    _ => new Guid(m.AsSpan(o, 16)).ToString().ToUpperInvariant()
                };
            }
            case 0x28: case 0x2A: {
                int scale = t == 0x2A ? m[p++] : 0, len = m[p++], o = p; p += len;
                if (len == 0) return null;
                long time = 0; int tl = len - 3;
                for (int i = tl - 1; i >= 0; i--) time = time << 8 | m[o + i];
                for (int i = scale; i < 7; i++) time *= 10;
                int days = m[o + tl] | m[o + tl + 1] << 8 | m[o + tl + 2] << 16;
                return DateTime.MinValue.AddDays(days).AddTicks(time).ToString(Engine.DateFormat, CultureInfo.InvariantCulture);
            }
            case 0x6A: case 0x6C: {
                p++; p++; int scale = m[p++], len = m[p++], o = p; p += len;
                if (len == 0) return null;
                // Only up to 12 bytes of the magnitude are kept and the result is turned into a
                // double. SQL Server keeps decimals of up to 38 digits exactly.
                var mag = new byte[16]; Array.Copy(m, o + 1, mag, 0, Math.Min(len - 1, 12));
                return (double)new decimal(BitConverter.ToInt32(mag, 0), BitConverter.ToInt32(mag, 4), BitConverter.ToInt32(mag, 8), m[o] == 0, (byte)scale);
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: {
                int max = U16(m, p); p += 2;
                if (t is not (0xA5 or 0xAD)) p += 5;
                byte[] d;
                if (max == 0xFFFF) {
                    if (BitConverter.ToUInt64(m, p) == ulong.MaxValue) { p += 8; return null; }
                    p += 8; var ms = new MemoryStream();
                    for (int n = (int)U32(m, p); n != 0; n = (int)U32(m, p)) { ms.Write(m, p + 4, n); p += 4 + n; }
                    p += 4; d = ms.ToArray();
                } else {
                    int n = U16(m, p); p += 2;
                    if (n == 0xFFFF) return null;
                    d = m.AsSpan(p, n).ToArray(); p += n;
                }
                return t switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(d), 0xA7 or 0xAF => Encoding.Latin1.GetString(d), _ => d };
            }
            default: throw new SqlError($"Parameter type 0x{t:X2} is not supported by the stand-in.");
        }
    }

    static int U16(byte[] m, int p) => BitConverter.ToUInt16(m, p);
    static uint U32(byte[] m, int p) => BitConverter.ToUInt32(m, p);

    byte[] Read(out byte type, out byte status) {
        var ms = new MemoryStream(); var h = new byte[8]; type = status = 0;
        for (bool first = true; ; first = false) {
            if (!Fill(h)) return null;
            if (first) { type = h[0]; status = h[1]; }
            var b = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(b)) return null;
            ms.Write(b);
            if ((h[1] & 1) != 0) return ms.ToArray();
        }
    }

    bool Fill(byte[] b) {
        for (int o = 0, n; o < b.Length; o += n) if ((n = s.Read(b, o, b.Length - o)) <= 0) return false;
        return true;
    }

    void Send(byte[] d) {
        int max = packetSize - 8, o = 0; byte id = 1;
        do {
            int n = Math.Min(max, d.Length - o);
            // Every packet carries SPID 51, so all connections report the same session id. SQL
            // Server puts each session's own SPID here.
            s.Write(new byte[] { 4, (byte)(o + n >= d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 51, id++, 0 });
            s.Write(d, o, n); o += n;
        } while (o < d.Length);
        s.Flush();
    }
}

enum Ty { I1, I2, I4, I8, Bit, Dt, Dt2, Flt, Str, Bin }

// The tokens of one response.
sealed class Reply {
    readonly MemoryStream ms = new(); readonly BinaryWriter b; int lastDone = -1; bool failed;
    public Reply() { b = new BinaryWriter(ms); }
    public byte[] ToArray() => ms.ToArray();

    public void Raw(byte token, byte[] d) { b.Write(token); b.Write((ushort)d.Length); b.Write(d); }

    public void Done(byte token, ushort status, ushort cmd, long count) {
        lastDone = (int)ms.Position;
        b.Write(token); b.Write(status); b.Write(cmd); b.Write(count);
    }

    public void Env(byte type, byte[] nw, byte[] old) {
        var d = new byte[3 + nw.Length + old.Length];
        d[0] = type; d[1] = (byte)nw.Length; nw.CopyTo(d, 2); d[2 + nw.Length] = (byte)old.Length; old.CopyTo(d, 3 + nw.Length);
        Raw(0xE3, d);
    }

    public void EnvStr(byte type, string nw, string old) {
        var d = new MemoryStream(); d.WriteByte(type);
        foreach (var x in new[] { nw, old }) { d.WriteByte((byte)x.Length); d.Write(Encoding.Unicode.GetBytes(x)); }
        Raw(0xE3, d.ToArray());
    }

    public void Error(string msg, int number = 50000, byte cls = 16) {
        failed = true;
        var d = new MemoryStream(); var o = new BinaryWriter(d);
        o.Write(number); o.Write((byte)1); o.Write(cls); o.Write((ushort)msg.Length); o.Write(Encoding.Unicode.GetBytes(msg));
        o.Write((byte)7); o.Write(Encoding.Unicode.GetBytes("standin")); o.Write((byte)0); o.Write(1);
        Raw(0xAA, d.ToArray());
    }

    // The last DONE of a batch loses DONE_MORE; an RPC ends with RETURNSTATUS and DONEPROC.
    public void Finish(bool rpc) {
        if (rpc) { b.Write((byte)0x79); b.Write(failed ? 1 : 0); Done(0xFE, (ushort)(failed ? 2 : 0), 0, 0); }
        else if (failed) Done(0xFD, 2, 0, 0);
        else if (lastDone >= 0 && lastDone + 13 == ms.Length) ms.GetBuffer()[lastDone + 1] &= 0xFE;
        else Done(0xFD, 0, 0, 0);
    }

    // COLMETADATA and ROW tokens; every value is converted before anything is written.
    public void Result(string[] names, Ty[] ty, List<object[]> rows) {
        var d = new MemoryStream(); var o = new BinaryWriter(d);
        o.Write((byte)0x81); o.Write((ushort)names.Length);
        for (int i = 0; i < names.Length; i++) {
            // User type 0 and flags 1 mark every column nullable, whatever its source, unlike SQL
            // Server, which sends the real nullability.
            o.Write(0u); o.Write((ushort)1);
            switch (ty[i]) {
                case Ty.I1 or Ty.I2 or Ty.I4 or Ty.I8: o.Write((byte)0x26); o.Write((byte)(ty[i] == Ty.I1 ? 1 : ty[i] == Ty.I2 ? 2 : ty[i] == Ty.I4 ? 4 : 8)); break;
                case Ty.Bit: o.Write((byte)0x68); o.Write((byte)1); break;
                case Ty.Flt: o.Write((byte)0x6D); o.Write((byte)8); break;
                case Ty.Dt: o.Write((byte)0x6F); o.Write((byte)8); break;
                case Ty.Dt2: o.Write((byte)0x2A); o.Write((byte)7); break;
                // Every string column is described as nvarchar(max) and every binary one as
                // varbinary(max), both sent as PLP data, where SQL Server would send the declared
                // type and length.
                case Ty.Str: o.Write((byte)0xE7); o.Write((ushort)0xFFFF); o.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                default: o.Write((byte)0xA5); o.Write((ushort)0xFFFF); break;
            }
            var n = names[i].Length > 128 ? names[i][..128] : names[i];
            o.Write((byte)n.Length); o.Write(Encoding.Unicode.GetBytes(n));
        }
        foreach (var row in rows) {
            o.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++) Value(o, ty[i], row[i]);
        }
        b.Write(d.ToArray());
    }

    static void Value(BinaryWriter o, Ty t, object v) {
        var inv = CultureInfo.InvariantCulture;
        if (v is null or DBNull) { if (t is Ty.Str or Ty.Bin) o.Write(ulong.MaxValue); else o.Write((byte)0); return; }
        switch (t) {
            case Ty.I1: o.Write((byte)1); o.Write(checked((byte)Long(v))); break;
            case Ty.I2: o.Write((byte)2); o.Write(checked((short)Long(v))); break;
            case Ty.I4: o.Write((byte)4); o.Write(checked((int)Long(v))); break;
            case Ty.I8: o.Write((byte)8); o.Write(Long(v)); break;
            case Ty.Bit: o.Write((byte)1); o.Write((byte)(Long(v) != 0 ? 1 : 0)); break;
            case Ty.Flt: o.Write((byte)8); o.Write(Convert.ToDouble(v, inv)); break;
            case Ty.Dt or Ty.Dt2:
                var dt = v is string s ? Engine.ParseDate(s) ?? throw new SqlError($"Conversion failed when converting '{s}' to datetime.")
                    : throw new SqlError($"Conversion failed when converting '{v}' to datetime.");
                o.Write((byte)8);
                if (t == Ty.Dt) { o.Write((dt.Date - new DateTime(1900, 1, 1)).Days); o.Write((uint)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond)); }
                else {
                    long tt = dt.TimeOfDay.Ticks; int days = (dt.Date - DateTime.MinValue).Days;
                    for (int i = 0; i < 5; i++) o.Write((byte)(tt >> 8 * i));
                    for (int i = 0; i < 3; i++) o.Write((byte)(days >> 8 * i));
                }
                break;
            default:
                var d = t == Ty.Bin && v is byte[] x ? x : Encoding.Unicode.GetBytes(v switch {
                    double f => f.ToString("R", inv), byte[] y => "0x" + Convert.ToHexString(y), _ => Convert.ToString(v, inv) });
                o.Write((ulong)d.Length);
                if (d.Length > 0) { o.Write((uint)d.Length); o.Write(d); }
                o.Write(0u);
                break;
        }
    }

    static long Long(object v) => v switch {
        long l => l, double d => (long)d, string s => long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
            : throw new SqlError($"Conversion failed when converting the value '{s}' to data type int."),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture) };
}
