// Part of the SQL Server stand-in (see Program.cs): the TDS 7.4 messages that System.Data.SqlClient sends
// (PRELOGIN without encryption, LOGIN7, SQL batches, RPC calls) and the token streams it reads back.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace StatsGenerator.Stubs;

static class TdsServer
{
    const int PacketSize = 4096;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS

    public static async Task RunAsync(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        Catalog catalog = null;
        try
        {
            while (Read(stream, out byte type, out byte[] message))
            {
                // Message types not listed, such as transaction manager requests, get no reply
                // here, while SQL Server answers them.
                switch (type)
                {
                    case 0x12: Send(stream, Prelogin()); break;
                    // Any login is accepted and only its database name is read; SQL Server checks
                    // the user and password before sending LOGINACK.
                    case 0x10: catalog = Catalog.Get(Database(message)); Send(stream, LoginAck()); break;
                    case 0x01: Send(stream, Run(() => catalog.Execute(Encoding.Unicode.GetString(message, Headers(message), message.Length - Headers(message)), new()))); break;
                    case 0x03: Send(stream, Run(() => Rpc(catalog, message))); break;
                    // The attention message is only acknowledged: each batch has already run to
                    // its end before the next message is read, whereas SQL Server cancels the
                    // running batch.
                    case 0x06: Send(stream, new Tokens().Done(0x20, 0).ToArray()); break;
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            client.Dispose();
        }
    }

    static bool Read(Stream stream, out byte type, out byte[] message)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        type = 0;
        while (true)
        {
            if (!Fill(stream, header))
            {
                message = null;
                return false;
            }
            type = header[0];
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(stream, data))
                throw new IOException("connection closed inside a packet");
            body.Write(data);
            if ((header[1] & 0x01) != 0)
            {
                message = body.ToArray();
                return true;
            }
        }
    }

    static bool Fill(Stream stream, byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        return true;
    }

    static void Send(Stream stream, byte[] payload)
    {
        byte id = 1;
        int offset = 0;
        do
        {
            // Packets are always cut at 4096 bytes, whatever size LOGIN7 asked for, whereas SQL
            // Server uses the negotiated packet size.
            int length = Math.Min(PacketSize - 8, payload.Length - offset);
            bool last = offset + length == payload.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
            stream.Write(payload, offset, length);
            offset += length;
        } while (offset < payload.Length);
    }

    // VERSION and ENCRYPTION = ENCRYPT_NOT_SUP, so that the client starts no TLS.
    static byte[] Prelogin() => new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0x07, 0xD0, 0, 0, 0x02 };

    static string Database(byte[] login)
    {
        int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
        return length == 0 ? "master" : Encoding.Unicode.GetString(login, offset, length * 2);
    }

    static byte[] LoginAck()
    {
        var tokens = new Tokens();
        // Only the collation ENVCHANGE and LOGINACK are sent; SQL Server also sends ENVCHANGE
        // tokens for the database, language and packet size.
        tokens.Byte(0xE3).UShort(8).Byte(7).Byte(5).Bytes(Collation).Byte(0);
        tokens.Byte(0xAD).UShort((ushort)(1 + 4 + 1 + 2 * "SQL Server".Length + 4)).Byte(1).Bytes(new byte[] { 0x74, 0, 0, 4 })
            .BVarChar("SQL Server").Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
        return tokens.Done(0, 0).ToArray();
    }

    static int Headers(byte[] message) => BitConverter.ToInt32(message, 0);

    static List<Result> Rpc(Catalog catalog, byte[] message)
    {
        int p = Headers(message);
        int nameLength = BitConverter.ToUInt16(message, p);
        p += 2;
        string procedure = null;
        if (nameLength == 0xFFFF)
            p += 2;   // procedure id: only sp_executesql (10) is sent
        else
        {
            procedure = Encoding.Unicode.GetString(message, p, nameLength * 2);
            p += nameLength * 2;
        }
        p += 2;   // option flags
        var parameters = new List<KeyValuePair<string, object>>();
        while (p < message.Length)
        {
            string name = Encoding.Unicode.GetString(message, p + 1, message[p] * 2);
            p += 1 + message[p] * 2 + 1;   // name, status flags
            parameters.Add(new(name, Value(message, ref p)));
        }
        // No RETURNSTATUS or output-parameter tokens follow a procedure call here, unlike SQL
        // Server, which sends the procedure's return status.
        if (procedure != null)
            return catalog.ExecuteProcedure(procedure, new(parameters));
        // sp_executesql: the statement, the declarations, then the named parameters
        return catalog.Execute((string)parameters[0].Value, new(parameters.Skip(2)));
    }

    static object Value(byte[] m, ref int p)
    {
        byte type = m[p++];
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D:   // INTN, BITN, FLTN
            {
                int length = m[p + 1];
                p += 2 + length;
                int at = p - length;
                if (length == 0) return null;
                if (type == 0x6D) return length == 4 ? (double)BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                return length switch { 1 => m[at], 2 => BitConverter.ToInt16(m, at), 4 => BitConverter.ToInt32(m, at), _ => (object)BitConverter.ToInt64(m, at) };
            }
            case 0x6A: case 0x6C:   // DECIMALN, NUMERICN
            {
                byte scale = m[p + 2], length = m[p + 3];
                p += 4 + length;
                if (length == 0) return null;
                var magnitude = (decimal)new BigInteger(m.AsSpan(p - length + 1, length - 1), isUnsigned: true);
                decimal number = magnitude / (decimal)Math.Pow(10, scale);
                return m[p - length] == 1 ? number : -number;
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:   // NVARCHAR, NCHAR, VARCHAR, CHAR
            {
                var encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1;
                int max = BitConverter.ToUInt16(m, p);
                p += 2 + 5;
                if (max == 0xFFFF)   // PLP
                {
                    ulong total = BitConverter.ToUInt64(m, p);
                    p += 8;
                    if (total == ulong.MaxValue) return null;
                    var text = new MemoryStream();
                    for (int chunk; (chunk = BitConverter.ToInt32(m, p)) != 0; p += 4 + chunk)
                        text.Write(m, p + 4, chunk);
                    p += 4;
                    return encoding.GetString(text.ToArray());
                }
                int length = BitConverter.ToUInt16(m, p);
                p += 2;
                if (length == 0xFFFF) return null;
                p += length;
                return encoding.GetString(m, p - length, length);
            }
            case 0x63: case 0x23:   // NTEXT, TEXT
            {
                p += 4 + 5;
                int length = BitConverter.ToInt32(m, p);
                p += 4;
                if (length == -1) return null;
                p += length;
                return (type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(m, p - length, length);
            }
            // Types not listed, such as datetime or uniqueidentifier parameters, throw here,
            // whereas SQL Server accepts them.
            default:
                throw new NotSupportedException($"parameter type 0x{type:X2}");
        }
    }

    static byte[] Run(Func<List<Result>> execute)
    {
        List<Result> results;
        try
        {
            results = execute();
        }
        catch (Exception e)
        {
            var error = new Tokens();
            string server = "127.0.0.1";
            error.Byte(0xAA).UShort((ushort)(4 + 1 + 1 + 2 + 2 * e.Message.Length + 1 + 2 * server.Length + 1 + 4))
                .Int(50000).Byte(1).Byte(16).UShort((ushort)e.Message.Length).Bytes(Encoding.Unicode.GetBytes(e.Message))
                .BVarChar(server).BVarChar("").Int(1);
            return error.Done(0x02, 0).ToArray();
        }
        var tokens = new Tokens();
        for (int i = 0; i < results.Count; i++)
        {
            var result = results[i];
            if (result.Columns != null)
            {
                var types = result.Columns.Select((column, c) => SqlType.Of(column, result.Rows.Select(row => row[c]))).ToList();
                tokens.Byte(0x81).UShort((ushort)types.Count);
                for (int c = 0; c < types.Count; c++)
                {
                    tokens.Int(0).UShort(0x0001);
                    types[c].Metadata(tokens);
                    tokens.BVarChar(result.Columns[c].Name);
                }
                foreach (var row in result.Rows)
                {
                    tokens.Byte(0xD1);
                    for (int c = 0; c < types.Count; c++)
                        types[c].Write(tokens, row[c]);
                }
            }
            tokens.Done((ushort)(0x10 | (i < results.Count - 1 ? 0x01 : 0)), result.Count, result.ReadOnly ? (ushort)0xC1 : (ushort)0xC3);
        }
        if (results.Count == 0)
            tokens.Done(0, 0);
        return tokens.ToArray();
    }
}

class Tokens : MemoryStream
{
    public Tokens Byte(byte value) { WriteByte(value); return this; }
    public Tokens Bytes(byte[] value) { Write(value); return this; }
    public Tokens UShort(ushort value) => Bytes(BitConverter.GetBytes(value));
    public Tokens Int(int value) => Bytes(BitConverter.GetBytes(value));
    public Tokens BVarChar(string value) => Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
    // curCmd: 0xC1 SELECT (its count is not taken as rows affected), 0xC3 INSERT
    public Tokens Done(ushort status, long count, ushort curCmd = 0xC1) => Byte(0xFD).UShort(status).UShort(curCmd).Bytes(BitConverter.GetBytes(count));
}

// The SQL Server type that a result column is sent as: from its declared type, else from its values.
class SqlType
{
    byte type, length, precision, scale;
    bool max;

    public static SqlType Of(Column column, IEnumerable<object> values)
    {
        string declared = (column.DeclaredType ?? "").ToLowerInvariant();
        var numbers = System.Text.RegularExpressions.Regex.Matches(declared, @"\d+").Select(n => byte.Parse(n.Value)).ToList();
        if (declared.Contains("bigint"))
            return new SqlType { type = 0x26, length = 8 };
        if (declared.Contains("int"))
            return new SqlType { type = 0x26, length = 4 };
        if (declared.StartsWith("bit"))
            return new SqlType { type = 0x68, length = 1 };
        if (declared.StartsWith("decimal") || declared.StartsWith("numeric"))
            return new SqlType { type = 0x6A, length = 17, precision = numbers.Count > 0 ? numbers[0] : (byte)18, scale = numbers.Count > 1 ? numbers[1] : (byte)0 };
        if (declared.Contains("real") || declared.Contains("float") || declared.Contains("double"))
            return new SqlType { type = 0x6D, length = 8 };
        if (declared == "")
        {
            var first = values.FirstOrDefault(v => v != null);
            if (first is long)
                return new SqlType { type = 0x26, length = (byte)(values.All(v => v == null || (long)v is >= int.MinValue and <= int.MaxValue) ? 4 : 8) };
            if (first is double)
                return new SqlType { type = 0x6D, length = 8 };
        }
        // Declared types not matched above, datetime among them, are sent as nvarchar text, while
        // SQL Server sends a datetime column as datetime.
        return new SqlType { type = 0xE7, max = values.Any(v => v != null && Convert.ToString(v).Length > 4000) };
    }

    public void Metadata(Tokens tokens)
    {
        tokens.Byte(type);
        if (type == 0xE7)
            tokens.UShort(max ? (ushort)0xFFFF : (ushort)8000).Bytes(TdsServer.Collation);
        else if (type == 0x6A)
            tokens.Byte(length).Byte(precision).Byte(scale);
        else
            tokens.Byte(length);
    }

    public void Write(Tokens tokens, object value)
    {
        if (value == null)
        {
            if (type != 0xE7) tokens.Byte(0);
            else if (max) tokens.Bytes(BitConverter.GetBytes(ulong.MaxValue));
            else tokens.UShort(0xFFFF);
            return;
        }
        switch (type)
        {
            case 0x26:
                long integer = Convert.ToInt64(value);
                tokens.Byte(length).Bytes(length == 4 ? BitConverter.GetBytes((int)integer) : BitConverter.GetBytes(integer));
                break;
            case 0x68:
                tokens.Byte(1).Byte((byte)(value is string s ? (bool.TryParse(s, out bool b) ? (b ? 1 : 0) : (s == "0" ? 0 : 1)) : Convert.ToInt64(value) != 0 ? 1 : 0));
                break;
            case 0x6A:
                decimal number = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
                var magnitude = new BigInteger(Math.Round(Math.Abs(number) * (decimal)Math.Pow(10, scale)));
                var bytes = new byte[16];
                magnitude.ToByteArray(isUnsigned: true).CopyTo(bytes, 0);
                tokens.Byte(17).Byte((byte)(number < 0 ? 0 : 1)).Bytes(bytes);
                break;
            case 0x6D:
                tokens.Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                break;
            default:
                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                if (max)
                {
                    tokens.Bytes(BitConverter.GetBytes((ulong)text.Length));
                    if (text.Length > 0)
                        tokens.Int(text.Length).Bytes(text);
                    tokens.Int(0);
                }
                else
                    tokens.UShort((ushort)text.Length).Bytes(text);
                break;
        }
    }
}
