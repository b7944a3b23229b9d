// A stand-in for SQL Server, not SQL Server. It listens for TDS on 127.0.0.1 so that Mono's own
// System.Data.SqlClient can talk to it unchanged (no TLS, any login), and runs each SQL batch,
// each sp_executesql call and each transaction request on SQLite: one file per catalog named at
// login, a new file getting the schema. It rewrites only the T-SQL forms the project's SQL uses
// (TOP n, IDENTITY, nvarchar(max), sys.tables). Datetimes are stored as OLE Automation dates
// (REAL), so a datetime still reads as one when it comes out of an expression such as MIN().
// Usage: SqlServer <port> <data folder> <schema.sql>
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
Directory.CreateDirectory(args[1]);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new Session(client.GetStream(), args[1], args[2]).Run()) { IsBackground = true }.Start();
}

class Session(Stream stream, string folder, string schemaFile)
{
    static readonly object Gate = new();
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static readonly DateTime Epoch = new(1900, 1, 1);
    readonly MemoryStream buffer = new();
    BinaryWriter w;
    SqliteConnection db;

    public void Run()
    {
        try
        {
            while (true)
            {
                (byte type, byte[] data) = Read();
                buffer.SetLength(0);
                w = new BinaryWriter(buffer);
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(data); break;
                    case 0x01:
                        int start = BitConverter.ToInt32(data, 0);
                        Execute(Encoding.Unicode.GetString(data, start, data.Length - start), [], false);
                        break;
                    case 0x03: Rpc(data); break;
                    case 0x0E: Transaction(data); break;
                    case 0x06: Done(0xFD, 0x20, 0, 0); break;
                    default: Done(0xFD, 0, 0, 0); break;
                }
                Send(buffer.ToArray());
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            if (Monitor.IsEntered(Gate))
            {
                Monitor.Exit(Gate);
            }
            stream.Dispose();
        }
    }

    (byte, byte[]) Read()
    {
        var payload = new MemoryStream();
        byte[] header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            byte[] part = new byte[((header[2] << 8) | header[3]) - 8];
            stream.ReadExactly(part);
            payload.Write(part);
        }
        while ((header[1] & 0x01) == 0);
        return (header[0], payload.ToArray());
    }

    void Send(byte[] data)
    {
        for (int offset = 0; ; offset += 7992)
        {
            int length = Math.Min(7992, data.Length - offset);
            bool last = offset + length == data.Length;
            stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0]);
            stream.Write(data, offset, length);
            if (last)
            {
                break;
            }
        }
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION = not supported, INSTOPT, THREADID (empty), MARS = off.
        byte[][] options = [[15, 0, 0, 0, 0, 0], [2], [0], [], [0]];
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Write([(byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length]);
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (byte[] option in options)
        {
            w.Write(option);
        }
    }

    void Login(byte[] data)
    {
        string catalog = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        string file = Path.Combine(folder, (catalog.Length == 0 ? "master" : catalog) + ".db");
        lock (Gate)
        {
            bool isNew = !File.Exists(file);
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            if (isNew)
            {
                using var command = db.CreateCommand();
                command.CommandText = Rewrite(File.ReadAllText(schemaFile))
                    + ";CREATE TABLE sys_tables (name nvarchar, create_date datetime);"
                    + "INSERT INTO sys_tables SELECT name, @now FROM sqlite_master WHERE type = 'table';";
                // sys_tables is filled once, when the catalog file is made, with that one moment
                // for every table in the schema. Tables created, renamed or dropped later are not
                // reflected, unlike SQL Server's sys.tables, which follows each table with its own
                // create_date.
                command.Parameters.AddWithValue("@now", DateTime.Now.ToOADate());
                command.ExecuteNonQuery();
            }
        }
        EnvChange(1, catalog, "master");
        w.Write([0xE3, 8, 0, 7, 5, .. Collation, 0]);
        EnvChange(4, "8000", "8000");
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + 2 * 9 + 4));
        w.Write([1, 0x74, 0, 0, 0x04]);
        BVarchar("SqlServer");
        w.Write([16, 0, 0, 0]);
        Done(0xFD, 0, 0, 0);
    }

    void Rpc(byte[] data)
    {
        int p = BitConverter.ToInt32(data, 0);
        int nameLength = BitConverter.ToUInt16(data, p);
        p += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        var parameters = new List<(string, object)>();
        // The procedure name is skipped, so the first parameter is run as the statement whatever
        // procedure the request names. SQL Server would run the named procedure.
        while (p < data.Length)
        {
            string name = Encoding.Unicode.GetString(data, p + 1, data[p] * 2);
            p += 1 + data[p] * 2 + 1;
            parameters.Add((name, ReadValue(data, ref p)));
        }
        // The first two are sp_executesql's statement and parameter declarations.
        Execute((string)parameters[0].Item2, parameters.Skip(2).ToList(), true);
    }

    // A transaction manager request: 5 begins a transaction, 7 commits it, 8 rolls it back. The
    // reply names the change and the transaction (always 1: a session has one at a time). A
    // session keeps the gate from begin to end, so other sessions wait instead of finding SQLite
    // busy.
    void Transaction(byte[] data)
    {
        int request = BitConverter.ToUInt16(data, BitConverter.ToInt32(data, 0));
        byte[] descriptor = [1, 0, 0, 0, 0, 0, 0, 0];
        w.Write([0xE3, 11, 0, (byte)(request == 5 ? 8 : request == 7 ? 9 : 10)]);
        w.Write(request == 5 ? [8, .. descriptor, 0] : [0, 8, .. descriptor]);
        if (request == 5)
        {
            Monitor.Enter(Gate);
        }
        Execute(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", [], false);
        if (request != 5 && Monitor.IsEntered(Gate))
        {
            Monitor.Exit(Gate);
        }
    }

    static object ReadValue(byte[] data, ref int p)
    {
        byte type = data[p++];
        if (type == 0x63)
        {
            int length = BitConverter.ToInt32(data, p + 9);
            p += 13 + length;
            return Encoding.Unicode.GetString(data, p - length, length);
        }
        if (type == 0xE7)
        {
            bool plp = BitConverter.ToUInt16(data, p) == 0xFFFF;
            p += 7;
            if (!plp)
            {
                int length = BitConverter.ToUInt16(data, p);
                p += 2 + (length == 0xFFFF ? 0 : length);
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(data, p - length, length);
            }
            bool isNull = BitConverter.ToUInt64(data, p) == ulong.MaxValue;
            p += 8;
            if (isNull)
            {
                return null;
            }
            var text = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(data, p)) != 0; p += chunk)
            {
                p += 4;
                text.Write(data, p, chunk);
            }
            p += 4;
            return Encoding.Unicode.GetString(text.ToArray());
        }
        // INTN, BITN, DATETIMN: max length, then length and value.
        int size = data[p + 1];
        p += 2 + size;
        if (size == 0)
        {
            return null;
        }
        if (type == 0x6F)
        {
            return Epoch.AddDays(BitConverter.ToInt32(data, p - 8)).AddTicks(BitConverter.ToUInt32(data, p - 4) * 100000L / 3).ToOADate();
        }
        return size switch
        {
            1 => (long)data[p - 1],
            2 => BitConverter.ToInt16(data, p - 2),
            4 => BitConverter.ToInt32(data, p - 4),
            _ => BitConverter.ToInt64(data, p - 8),
        };
    }

    void Execute(string sql, List<(string, object)> parameters, bool rpc)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            lock (Gate)
            {
                using var command = db.CreateCommand();
                command.CommandText = Rewrite(sql);
                foreach ((string name, object value) in parameters)
                {
                    command.Parameters.AddWithValue(name, value ?? DBNull.Value);
                }
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0)
                    {
                        Results(reader, done);
                    }
                }
                while (reader.NextResult());
                int affected = reader.RecordsAffected;
                Done(done, (ushort)(affected < 0 ? 0 : 0x10) | (rpc ? 1 : 0), 0xC3, Math.Max(affected, 0));
            }
        }
        catch (SqliteException ex)
        {
            byte[] message = Encoding.Unicode.GetBytes(ex.Message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 1 + 4));
            // Every SQLite failure is reported as error number 50000, class 16, state 1, with
            // SQLite's message, whereas SQL Server gives each error its own number.
            w.Write(50000);
            w.Write([1, 16]);
            w.Write((ushort)(message.Length / 2));
            w.Write(message);
            w.Write([0, 0]);
            w.Write(1);
            Done(done, 0x02 | (rpc ? 1 : 0), 0, 0);
        }
        if (rpc)
        {
            w.Write((byte)0x79);
            w.Write(0);
            Done(0xFE, 0, 0, 0);
        }
    }

    void Results(SqliteDataReader reader, byte done)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        char[] kinds = new char[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)kinds.Length);
        for (int i = 0; i < kinds.Length; i++)
        {
            kinds[i] = Kind(reader.GetDataTypeName(i).ToLowerInvariant(), rows.Select(row => row[i]).FirstOrDefault(v => v is not DBNull));
            w.Write(0);
            w.Write((ushort)1);
            switch (kinds[i])
            {
                // Integer columns always go out as 4-byte INTN through Convert.ToInt32, so a value
                // outside the int range throws OverflowException here. SQL Server would send a
                // bigint column in 8 bytes.
                case 'i': w.Write([0x26, 4]); break;
                case 'd': w.Write([0x6F, 8]); break;
                case 'b': w.Write([0x68, 1]); break;
                default: w.Write([0xE7, 0xFF, 0xFF, .. Collation]); break;
            }
            BVarchar(reader.GetName(i));
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < kinds.Length; i++)
            {
                WriteValue(kinds[i], row[i]);
            }
        }
        Done(done, 0x11, 0xC1, rows.Count);
    }

    // The declared type of a column; where an expression has none, the kind of its first value.
    static char Kind(string declared, object value)
    {
        if (declared == "bit")
        {
            return 'b';
        }
        // A column holding REAL values without a declared date type is sent as datetime, so a
        // float reads as a date, unlike in SQL Server.
        if (declared.Contains("date") || value is double)
        {
            return 'd';
        }
        return declared.Contains("int") || value is long ? 'i' : 's';
    }

    void WriteValue(char kind, object value)
    {
        if (value is DBNull)
        {
            if (kind == 's')
            {
                w.Write(ulong.MaxValue);
            }
            else
            {
                w.Write((byte)0);
            }
            return;
        }
        switch (kind)
        {
            case 'i':
                w.Write((byte)4);
                w.Write(Convert.ToInt32(value));
                break;
            case 'b':
                w.Write([1, (byte)(Convert.ToInt64(value) != 0 ? 1 : 0)]);
                break;
            case 'd':
                DateTime time = value is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture) : DateTime.FromOADate(Convert.ToDouble(value));
                w.Write((byte)8);
                w.Write((int)(time.Date - Epoch).TotalDays);
                w.Write((uint)((time - time.Date).Ticks * 3 / 100000));
                break;
            default:
                byte[] bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0)
                {
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
                w.Write(0);
                break;
        }
    }

    void Done(byte token, int status, ushort command, long count)
    {
        w.Write(token);
        w.Write((ushort)status);
        w.Write(command);
        w.Write(count);
    }

    void EnvChange(byte type, string value, string old)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(3 + 2 * (value.Length + old.Length)));
        w.Write(type);
        BVarchar(value);
        BVarchar(old);
    }

    void BVarchar(string value)
    {
        w.Write((byte)value.Length);
        w.Write(Encoding.Unicode.GetBytes(value));
    }

    static string Rewrite(string sql)
    {
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bint\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bsys\.tables\b", "sys_tables", RegexOptions.IgnoreCase);
        Match top = Regex.Match(sql, @"\bTOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        if (top.Success)
        {
            // Only the first TOP is rewritten, and its LIMIT goes to the end of the whole batch.
            // In SQL Server, TOP limits only the query it belongs to.
            sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
        }
        return sql;
    }
}
