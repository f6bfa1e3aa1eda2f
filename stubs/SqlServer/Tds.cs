// Stand-in for SQL Server: a small TDS server that runs statements on SQLite, for local runs and tests.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Reflection;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer;

public sealed class SqlServerStandIn : IDisposable
{
    readonly TcpListener _listener;
    readonly Database _db;
    readonly ConcurrentDictionary<TcpClient, bool> _clients = new();

    SqlServerStandIn(Database db, int port)
    {
        _db = db;
        // Listens on the loopback address only, unlike SQL Server, which can accept connections on
        // any interface it is set up for.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public int Port { get; }

    public string ConnectionString => $"Server=127.0.0.1,{Port};Database=Store;User Id=sa;Password=standin;Encrypt=False";

    // Creates the store database from the program's model, src/Database/*.sql, the extended properties and the rows file.
    public static SqlServerStandIn Start(int port, int storeId, int cashRegister, string? dataFile = null)
    {
        var db = new Database();
        try
        {
            using var session = new Session(db);
            void Run(string script)
            {
                foreach (var batch in Sql.SplitGo(script))
                {
                    session.Run(batch, new Dictionary<string, object?>(), []);
                }
            }
            Run(Schema.CreateScript());
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var name in assembly.GetManifestResourceNames().Where(n => n.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)).Order())
            {
                using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
                Run(reader.ReadToEnd());
            }
            var properties = new Dictionary<string, object?> { ["@storeId"] = storeId.ToString(CultureInfo.InvariantCulture), ["@cashRegister"] = cashRegister.ToString(CultureInfo.InvariantCulture) };
            session.Run("INSERT INTO sys.extended_properties (name, value) VALUES ('StoreId', @storeId), ('CashRegister', @cashRegister)", properties, []);
            if (dataFile != null)
            {
                Run(File.ReadAllText(dataFile));
            }
            return new SqlServerStandIn(db, port);
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    // A direct SQLite connection to the same database, for tests to read or arrange rows.
    public SqliteConnection Open() => _db.Open();

    public void Dispose()
    {
        _listener.Stop();
        foreach (var client in _clients.Keys)
        {
            client.Dispose();
        }
        _db.Dispose();
    }

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync();
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }
            _clients[client] = true;
            _ = Task.Factory.StartNew(() =>
            {
                try
                {
                    new TdsConnection(client, _db).Run();
                }
                finally
                {
                    _clients.TryRemove(client, out _);
                    client.Dispose();
                }
            }, TaskCreationOptions.LongRunning);
        }
    }
}

internal sealed class TdsConnection(TcpClient client, Database db)
{
    static readonly IReadOnlyDictionary<string, object?> _noArgs = new Dictionary<string, object?>();

    readonly Stream _stream = client.GetStream();
    int _packetSize = 4096;
    long _transactionId;

    public void Run()
    {
        using var session = new Session(db);
        try
        {
            while (true)
            {
                var (type, status, data) = Read();
                var w = new TokenWriter();
                if ((status & 0x18) != 0 && type is 1 or 3 or 14)
                {
                    session.Reset((status & 0x10) != 0);
                    w.EnvChange(18, [], []);
                }
                var headers = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
                switch (type)
                {
                    case 18:
                        Send(PreLogin());
                        continue;
                    case 16:
                        Login(w, data);
                        continue;
                    case 1:
                        Execute(w, session, () => (Encoding.Unicode.GetString(data, headers, data.Length - headers), _noArgs));
                        break;
                    case 3:
                        Execute(w, session, () => Rpc(new TdsReader(data, headers)));
                        break;
                    case 14:
                        Transaction(w, session, new TdsReader(data, headers));
                        break;
                    // An attention is answered at once with an acknowledgement and nothing is
                    // cancelled, because each message is handled to its end before the next one is
                    // read. SQL Server cancels the request that is still running.
                    case 6:
                        w.Done(0x20, 0, null);
                        break;
                    default:
                        return;
                }
                Send(w.ToArray());
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException)
        {
        }
    }

    // Reassembles one message from its packets; the status of the first packet carries the reset flags.
    (byte Type, byte Status, byte[] Data) Read()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        _stream.ReadExactly(header);
        var (type, status) = (header[0], header[1]);
        while (true)
        {
            var body = new byte[((header[2] << 8) | header[3]) - 8];
            _stream.ReadExactly(body);
            data.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                return (type, status, data.ToArray());
            }
            _stream.ReadExactly(header);
        }
    }

    void Send(byte[] payload)
    {
        var chunk = _packetSize - 8;
        for (int offset = 0, id = 1; offset == 0 || offset < payload.Length; offset += chunk, id++)
        {
            var length = Math.Min(chunk, payload.Length - offset);
            var last = offset + chunk >= payload.Length;
            _stream.Write([4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x33, (byte)id, 0, .. payload.AsSpan(offset, length)]);
        }
    }

    static byte[] PreLogin()
    {
        // VERSION 16.0.1000, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS off.
        byte[][] values = [[16, 0, 0x03, 0xE8, 0, 0], [2], [0], [0]];
        byte[] tokens = [0, 1, 2, 4];
        var w = new MemoryStream();
        var offset = tokens.Length * 5 + 1;
        for (var i = 0; i < tokens.Length; i++)
        {
            w.Write([tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length]);
            offset += values[i].Length;
        }
        w.WriteByte(0xFF);
        return [.. w.ToArray(), .. values.SelectMany(v => v)];
    }

    /// <summary>
    /// The user name and password are never read, so any login succeeds. The requested database is
    /// only echoed back, with Store standing in for an empty name. SQL Server rejects bad
    /// credentials or a database it does not have.
    /// </summary>
    void Login(TokenWriter w, byte[] data)
    {
        var packetSize = BitConverter.ToInt32(data, 8);
        packetSize = packetSize is >= 512 and <= 32767 ? packetSize : 4096;
        var database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        w.EnvChange(1, Encoding.Unicode.GetBytes(database.Length > 0 ? database : "Store"), Encoding.Unicode.GetBytes("master"), true);
        w.EnvChange(7, TokenWriter.Collation, []);
        w.EnvChange(4, Encoding.Unicode.GetBytes(packetSize.ToString(CultureInfo.InvariantCulture)), Encoding.Unicode.GetBytes("4096"), true);
        var name = Encoding.Unicode.GetBytes("SqlServerStandIn");
        w.Bytes([0xAD, .. BitConverter.GetBytes((ushort)(10 + name.Length)), 1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2), .. name, 16, 0, 0x03, 0xE8]);
        w.Done(0, 0, null);
        Send(w.ToArray());
        _packetSize = packetSize;
    }

    static void Execute(TokenWriter w, Session session, Func<(string Sql, IReadOnlyDictionary<string, object?> Args)> request)
    {
        var results = new List<Result>();
        Exception? error = null;
        try
        {
            var (sql, args) = request();
            session.Run(sql, args, results);
        }
        catch (Exception e)
        {
            error = e;
        }
        for (var i = 0; i < results.Count; i++)
        {
            var r = results[i];
            if (r.Columns != null)
            {
                w.Columns(r.Columns);
                r.Rows.ForEach(row => w.Row(r.Columns, row));
            }
            var more = i < results.Count - 1 || error != null;
            w.Done((ushort)((more ? 1 : 0) | (r.Count != null ? 0x10 : 0)), r.Command, r.Count);
        }
        if (error != null)
        {
            w.Error(error);
        }
        else if (results.Count == 0)
        {
            w.Done(0, 0, null);
        }
    }

    // sp_executesql (ProcID 10): @stmt, @params, then the parameters themselves.
    static (string, IReadOnlyDictionary<string, object?>) Rpc(TdsReader r)
    {
        var nameLength = r.UShort();
        var proc = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "?") : r.Unicode(nameLength);
        if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            throw new SqlError(2812, $"Could not find stored procedure '{proc}'.");
        }
        r.UShort();
        var args = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        string? sql = null;
        for (var i = 0; !r.End && r.Peek() is not (0xFF or 0xFE); i++)
        {
            var name = r.Unicode(r.Byte());
            r.Byte();
            var value = r.Value();
            sql = i == 0 ? (string?)value : sql;
            if (i > 1)
            {
                args[name] = value;
            }
        }
        return (sql ?? "", args);
    }

    // Transaction manager requests: begin (5), commit (7), rollback (8, to a savepoint when named), save (9).
    void Transaction(TokenWriter w, Session session, TdsReader r)
    {
        var request = r.UShort();
        try
        {
            if (request == 5)
            {
                session.Begin();
                w.EnvChange(8, BitConverter.GetBytes(++_transactionId), []);
            }
            else if (request == 7)
            {
                while (session.InTransaction)
                {
                    session.Commit();
                }
                w.EnvChange(9, [], BitConverter.GetBytes(_transactionId));
            }
            else if (request == 8 && session.Rollback(r.Unicode(r.Byte())))
            {
                w.EnvChange(10, [], BitConverter.GetBytes(_transactionId));
            }
            else if (request == 9)
            {
                session.Save(r.Unicode(r.Byte()));
            }
            else if (request != 8)
            {
                throw new SqlError(50000, $"Transaction manager request {request} is not supported by the SQL Server stand-in.");
            }
            w.Done(0, 0, null);
        }
        catch (Exception e)
        {
            w.Error(e);
        }
    }
}

internal sealed class TdsReader(byte[] data, int position)
{
    int _p = position;

    public bool End => _p >= data.Length;

    public byte Peek() => data[_p];

    public byte Byte() => data[_p++];

    public ushort UShort() => BitConverter.ToUInt16(Take(2));

    public string Unicode(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

    byte[] Take(int n)
    {
        _p += n;
        return data[(_p - n).._p];
    }

    // One parameter value, converted to what the SQLite side stores.
    public object? Value()
    {
        var type = Byte();
        if (type is 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD)
        {
            var max = UShort();
            var text = type is not (0xA5 or 0xAD);
            Take(text ? 5 : 0);
            var b = max == 0xFFFF ? Plp() : UShort() is var n && n != 0xFFFF ? Take(n) : null;
            return b == null || !text ? b : type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
        }
        // Decimal, numeric and money parameters come out as double, because the magnitude is
        // divided by a power of ten. Digits beyond double precision are lost, whereas SQL Server
        // keeps these values exact.
        var (scale, length) = type switch
        {
            0x30 or 0x32 => (0, 1),
            0x34 => (0, 2),
            0x38 => (0, 4),
            0x7F => (0, 8),
            0x28 => (0, Byte()),
            0x6A or 0x6C => (Take(3)[2], Byte()),
            0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24 or 0x29 or 0x2A or 0x2B => (Byte(), Byte()),
            _ => throw new SqlError(50000, $"Parameter type 0x{type:X2} is not supported by the SQL Server stand-in."),
        };
        if (length == 0)
        {
            return null;
        }
        var v = Take(length);
        var magnitude = type is 0x6A or 0x6C ? (double)new BigInteger(v.AsSpan(1), isUnsigned: true) / Math.Pow(10, scale) : 0;
        return type switch
        {
            0x68 or 0x32 => v[0] != 0 ? 1L : 0L,
            0x6D => length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
            0x6E => (length == 4 ? BitConverter.ToInt32(v) : ((long)BitConverter.ToInt32(v) << 32) | BitConverter.ToUInt32(v, 4)) / 10000.0,
            0x6F => Format(new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(BitConverter.ToUInt32(v, 4) * 10 / 3.0)),
            0x24 => new Guid(v).ToString().ToUpperInvariant(),
            0x6A or 0x6C => v[0] == 1 ? magnitude : -magnitude,
            0x28 or 0x29 or 0x2A or 0x2B => Date(type, scale, v),
            _ => length switch { 1 => v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
        };
    }

    byte[]? Plp()
    {
        var total = BitConverter.ToUInt64(Take(8));
        var buffer = new MemoryStream();
        for (var chunk = total == ulong.MaxValue ? 0 : BitConverter.ToInt32(Take(4)); chunk != 0; chunk = BitConverter.ToInt32(Take(4)))
        {
            buffer.Write(Take(chunk));
        }
        return total == ulong.MaxValue ? null : buffer.ToArray();
    }

    static object Date(byte type, int scale, byte[] v)
    {
        var timeLength = type == 0x28 ? 0 : scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
        var ticks = (long)(new BigInteger(v.AsSpan(0, timeLength), isUnsigned: true) * BigInteger.Pow(10, 7 - scale));
        if (type == 0x29)
        {
            return new TimeSpan(ticks).ToString("c", CultureInfo.InvariantCulture);
        }
        var value = DateTime.MinValue.AddDays(v[timeLength] | (v[timeLength + 1] << 8) | (v[timeLength + 2] << 16)).AddTicks(ticks);
        var offset = type == 0x2B ? TimeSpan.FromMinutes(BitConverter.ToInt16(v, timeLength + 3)) : TimeSpan.Zero;
        return type == 0x2B ? new DateTimeOffset(value + offset, offset).ToString(Sql.DateFormat + " zzz", CultureInfo.InvariantCulture) : Format(value);
    }

    static string Format(DateTime value) => value.ToString(Sql.DateFormat, CultureInfo.InvariantCulture);
}

internal sealed class TokenWriter
{
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    readonly MemoryStream _s = new();

    public byte[] ToArray() => _s.ToArray();

    public void Bytes(ReadOnlySpan<byte> b) => _s.Write(b);

    void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));

    void Text(string s, bool wide)
    {
        Bytes(wide ? BitConverter.GetBytes((ushort)s.Length) : [(byte)s.Length]);
        Bytes(Encoding.Unicode.GetBytes(s));
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool chars = false)
    {
        var d = chars ? 2 : 1;
        Bytes([0xE3, .. BitConverter.GetBytes((ushort)(3 + newValue.Length + oldValue.Length)), type, (byte)(newValue.Length / d), .. newValue, (byte)(oldValue.Length / d), .. oldValue]);
    }

    public void Done(ushort status, byte command, long? count) =>
        Bytes([0xFD, .. BitConverter.GetBytes(status), command, 0, .. BitConverter.GetBytes(count ?? 0)]);

    // An ERROR token (class 16, so SqlClient throws SqlException and keeps the connection) and a DONE with the error bit.
    public void Error(Exception error)
    {
        var (number, message) = error switch
        {
            SqlError e => (e.Number, e.Message),
            SqliteException e when e.Message.Contains("no such table: ") => (208, $"Invalid object name '{e.Message.Split("no such table: ")[1].TrimEnd('\'', '.')}'."),
            SqliteException e when e.Message.Contains("no such column: ") => (207, $"Invalid column name '{e.Message.Split("no such column: ")[1].TrimEnd('\'', '.')}'."),
            SqliteException { SqliteErrorCode: 19 } e when e.Message.Contains("NOT NULL") => (515, "Cannot insert the value NULL: " + e.Message),
            SqliteException { SqliteErrorCode: 19 } e => (2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key: " + e.Message),
            _ => (50000, error.Message),
        };
        var server = "127.0.0.1";
        Bytes([0xAA, .. BitConverter.GetBytes((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4)), .. BitConverter.GetBytes(number), 1, 16]);
        Text(message, true);
        Text(server, false);
        Text("", false);
        Bytes(BitConverter.GetBytes(1));
        Done(0x02, 0, null);
    }

    /// <summary>
    /// Every text column is described with max length and one fixed collation, whatever its
    /// declared length. SQL Server reports each column's declared length and its own collation.
    /// </summary>
    public void Columns(List<(string Name, SqlType Type)> columns)
    {
        Bytes([0x81, .. BitConverter.GetBytes((ushort)columns.Count)]);
        foreach (var (name, type) in columns)
        {
            Bytes([0, 0, 0, 0, 0x09, 0x00, type.Tds]);
            Bytes(type.Tds switch
            {
                0x26 or 0x6D => [type.Size],
                0x68 => [1],
                0x6A => [17, (byte)type.Precision, (byte)type.Scale],
                0x29 or 0x2A or 0x2B => [7],
                0x24 => [16],
                0xA5 => [0xFF, 0xFF],
                0xE7 => [0xFF, 0xFF, .. Collation],
                _ => [],
            });
            Text(name, false);
        }
    }

    // Nullable fixed types carry a length byte; strings and binaries go as PLP (the max types).
    public void Row(List<(string Name, SqlType Type)> columns, object?[] row)
    {
        Bytes([0xD1]);
        foreach (var ((_, type), v) in columns.Zip(row))
        {
            var dto = type.Tds == 0x2B && v != null ? DateTimeOffset.Parse((string)v, CultureInfo.InvariantCulture) : default;
            var dt = type.Tds is 0x28 or 0x2A && v != null ? DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) : dto.UtcDateTime;
            var date = BitConverter.GetBytes((int)(dt.Date - DateTime.MinValue).TotalDays)[..3];
            var time = BitConverter.GetBytes(type.Tds == 0x29 && v != null ? TimeSpan.Parse((string)v, CultureInfo.InvariantCulture).Ticks : dt.TimeOfDay.Ticks)[..5];
            Bytes((type.Tds, v) switch
            {
                (0xA5 or 0xE7, null) => BitConverter.GetBytes(ulong.MaxValue),
                (_, null) => [0],
                (0x26, _) => [type.Size, .. BitConverter.GetBytes(Convert.ToInt64(v, CultureInfo.InvariantCulture))[..type.Size]],
                (0x68, _) => [1, (byte)(Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0 ? 1 : 0)],
                (0x6D, _) => type.Size == 8 ? [8, .. BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))] : [4, .. BitConverter.GetBytes(Convert.ToSingle(v, CultureInfo.InvariantCulture))],
                (0x6A, _) => Decimal(Convert.ToDecimal(v, CultureInfo.InvariantCulture), type.Scale),
                (0x24, _) => [16, .. v is byte[] g ? g : Guid.Parse((string)v).ToByteArray()],
                (0x28, _) => [3, .. date],
                (0x29, _) => [5, .. time],
                (0x2A, _) => [8, .. time, .. date],
                (0x2B, _) => [10, .. time, .. date, .. BitConverter.GetBytes((short)dto.Offset.TotalMinutes)],
                _ => Plp(v as byte[] ?? (type.IsText ? Encoding.Unicode : Encoding.UTF8).GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!)),
            });
        }
    }

    static byte[] Decimal(decimal value, int scale)
    {
        var d = Math.Round(value, scale, MidpointRounding.AwayFromZero);
        var magnitude = new BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, scale)).ToByteArray(isUnsigned: true);
        return [17, (byte)(d < 0 ? 0 : 1), .. magnitude, .. new byte[16 - magnitude.Length]];
    }

    static byte[] Plp(byte[] b) =>
        [.. BitConverter.GetBytes((ulong)b.Length), .. b.Length > 0 ? [.. BitConverter.GetBytes(b.Length), .. b] : Array.Empty<byte>(), 0, 0, 0, 0];
}
