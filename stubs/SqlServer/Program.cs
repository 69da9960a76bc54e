// The SQL Server stand-in: not SQL Server, which does not run here. It listens on 127.0.0.1 at the port that it
// is given, speaks the part of SQL Server's TDS protocol that the service's System.Data.SqlClient uses (pre-login,
// login and RPC calls of stored procedures), and runs each stored procedure call as the PostgreSQL function of
// that name (src/Schema.sql), the input parameters passed in order as query parameters. It knows no procedure
// by name and holds no data of its own:
// - a function's rows go back as a result set, with return status 0;
// - a function with a return_status column gives the return status and the output parameters (matched by
//   column name) from its first row, and no result set.
// Usage: dotnet SqlServer.dll PORT "NPGSQL CONNECTION STRING"
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;

// Each accepted connection is served on its own background thread, where TdsConnection reads whole
// messages, answers pre-login and login with fixed replies and turns each RPC into one PostgreSQL
// query; connections share the data source.
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
var database = NpgsqlDataSource.Create(args[1]);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in listening at 127.0.0.1,{args[0]}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsConnection(client, database).Serve()) { IsBackground = true }.Start();
}

class TdsConnection(TcpClient client, NpgsqlDataSource database)
{
    static readonly Encoding Ansi = Encoding.GetEncoding(1252);
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    readonly NetworkStream stream = client.GetStream();

    public void Serve()
    {
        using (client)
        {
            try
            {
                // SQL batches and attention messages, which SQL Server acts on, get this stub's
                // error reply instead.
                for (var message = Read(out var type); message != null; message = Read(out type))
                    Write(type switch
                    {
                        0x12 => PreLoginReply(),
                        0x10 => LoginReply(),
                        0x03 => Rpc(message),
                        _ => Error($"TDS message type 0x{type:X2} is not supported", 0xFD),
                    });
            }
            catch (IOException) { }
        }
    }

    // A message: its packets' contents joined, up to the packet whose status marks it the last.
    byte[] Read(out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!Fill(header)) return null;
            type = header[0];
            var content = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Fill(content)) return null;
            message.Write(content);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    bool Fill(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        return true;
    }

    // Reply messages (type 0x04) go out in packets of at most 4096 bytes, the client's smallest size.
    void Write(byte[] message)
    {
        byte packetId = 1;
        for (int offset = 0; offset < message.Length || offset == 0; offset += 4088)
        {
            var length = Math.Min(4088, message.Length - offset);
            var last = offset + length >= message.Length;
            stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0]);
            stream.Write(message, offset, length);
            if (last) break;
        }
    }

    static byte[] PreLoginReply() =>
    [
        0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF,
        15, 0, 0x07, 0xD0, 0, 0, // version
        0x02,                    // encryption not supported
        0x00,                    // instance
        0x00,                    // no MARS
    ];

    /// <summary>
    /// Unlike SQL Server, the login's user, password and database are neither checked nor used:
    /// every login succeeds, and the database reported is the one in the Npgsql connection string.
    /// </summary>
    byte[] LoginReply()
    {
        var tokens = new Tokens();
        var name = new NpgsqlConnectionStringBuilder(database.ConnectionString).Database ?? "";
        tokens.Byte(0xE3).UShort(3 + 2 * name.Length).Byte(1).BVarChar(name).BVarChar("");
        tokens.Byte(0xE3).UShort(8).Byte(7).Byte(5).Bytes(Collation).Byte(0);
        const string program = "SQL Server stand-in";
        tokens.Byte(0xAD).UShort(10 + 2 * program.Length).Byte(0x01).Bytes([0x74, 0, 0, 0x04]).BVarChar(program).Bytes([1, 0, 0, 0]);
        tokens.Byte(0xFD).UShort(0).UShort(0).Long(0);
        return tokens.ToArray();
    }

    byte[] Rpc(byte[] message)
    {
        var request = new Reader(message, BitConverter.ToInt32(message, 0));
        // A procedure given by ID, which SQL Server allows with a name length of 0xFFFF, is not
        // handled here.
        var procedure = request.Chars(request.UShort());
        request.UShort(); // option flags
        var inputs = new List<object>();
        var outputs = new List<(int Ordinal, string Name)>();
        for (var ordinal = 0; request.More; ordinal++)
        {
            var name = request.Chars(request.Byte());
            var status = request.Byte();
            var value = request.Value();
            // The values sent for output parameters are dropped, whereas SQL Server passes them
            // into the procedure.
            if ((status & 0x01) != 0) outputs.Add((ordinal, name));
            else inputs.Add(value);
        }

        List<(string Name, Type Type)> columns;
        var rows = new List<object[]>();
        try
        {
            using var connection = database.OpenConnection();
            var placeholders = string.Join(", ", inputs.Select((_, i) => "$" + (i + 1)));
            using var command = new NpgsqlCommand($"SELECT * FROM \"{procedure.Replace("\"", "\"\"")}\"({placeholders})", connection);
            foreach (var input in inputs) command.Parameters.Add(new NpgsqlParameter { Value = input ?? DBNull.Value });
            using var reader = command.ExecuteReader();
            columns = Enumerable.Range(0, reader.FieldCount).Select(i => (reader.GetName(i), reader.GetFieldType(i))).ToList();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
        }
        catch (NpgsqlException e)
        {
            return Error(e.Message, 0xFE);
        }

        var tokens = new Tokens();
        var statusColumn = columns.FindIndex(c => c.Name == "return_status");
        if (statusColumn < 0)
        {
            tokens.Byte(0x81).UShort(columns.Count);
            foreach (var column in columns) tokens.UInt(0).UShort(0x0001).TypeInfo(column.Type).BVarChar(column.Name);
            foreach (var row in rows)
            {
                tokens.Byte(0xD1);
                for (var i = 0; i < row.Length; i++) tokens.Value(columns[i].Type, row[i]);
            }
            tokens.Byte(0xFF).UShort(0x0010).UShort(0x00C1).Long(rows.Count);
        }
        var first = statusColumn >= 0 && rows.Count > 0 ? rows[0] : null;
        tokens.Byte(0x79).UInt(first?[statusColumn] is int returnStatus ? (uint)returnStatus : 0);
        foreach (var output in outputs)
        {
            var column = columns.FindIndex(c => string.Equals(c.Name, output.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
            var type = column < 0 ? typeof(int) : columns[column].Type;
            tokens.Byte(0xAC).UShort(output.Ordinal).BVarChar(output.Name).Byte(0x01).UInt(0).UShort(0x0001).TypeInfo(type)
                .Value(type, first == null || column < 0 ? null : first[column]);
        }
        tokens.Byte(0xFE).UShort(0).UShort(0x00C1).Long(0);
        return tokens.ToArray();
    }

    // An ERROR token (class 16), then DONE or DONEPROC with its error bit.
    static byte[] Error(string text, byte done)
    {
        const string server = "stand-in";
        var tokens = new Tokens();
        // The error number is always 50000 and the state 1, where SQL Server reports the failing
        // error's own number.
        tokens.Byte(0xAA).UShort(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 2 * server.Length + 1 + 4)
            .UInt(50000).Byte(1).Byte(16).UShort(text.Length).Chars(text).BVarChar(server).BVarChar("").UInt(0);
        tokens.Byte(done).UShort(0x0002).UShort(0).Long(0);
        return tokens.ToArray();
    }

    // Reads an RPC request's little-endian fields and its parameter values.
    class Reader(byte[] data, int position)
    {
        public bool More => position < data.Length;
        public byte Byte() => data[position++];
        public int UShort() => Byte() | Byte() << 8;
        public int Int() => UShort() | UShort() << 16;
        public string Chars(int count) => Text(Encoding.Unicode, count * 2);

        string Text(Encoding encoding, int bytes)
        {
            position += bytes;
            return encoding.GetString(data, position - bytes, bytes);
        }

        public object Value()
        {
            // Parameters of any other type, such as nvarchar, throw here, although SQL Server
            // accepts them.
            switch (Byte())
            {
                case 0x26: // INTN
                    Byte();
                    return Byte() switch { 0 => null, 1 => (int)Byte(), 2 => (int)(short)UShort(), 4 => Int(), var n => throw new NotSupportedException($"INTN of {n} bytes") };
                case 0xA7: // varchar
                    UShort();
                    position += Collation.Length;
                    var length = UShort();
                    // varchar text is decoded as code page 1252 whatever collation the parameter
                    // carries, where SQL Server uses that collation's code page.
                    return length == 0xFFFF ? null : Text(Ansi, length);
                case 0x23: // text
                    Int();
                    position += Collation.Length;
                    var textLength = Int();
                    return textLength == -1 ? null : Text(Ansi, textLength);
                case 0x6F: // datetime: days since 1900-01-01, then 1/300 seconds
                    Byte();
                    if (Byte() == 0) return null;
                    var days = Int();
                    return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds((uint)Int() * 10 / 3.0);
                case var type:
                    throw new NotSupportedException($"parameter type 0x{type:X2}");
            }
        }
    }

    // Builds a reply's tokens: int for int, smallint as tinyint, string as nvarchar(max), DateTime as datetime.
    class Tokens
    {
        readonly MemoryStream buffer = new();
        public byte[] ToArray() => buffer.ToArray();
        public Tokens Byte(int value) { buffer.WriteByte((byte)value); return this; }
        public Tokens Bytes(byte[] value) { buffer.Write(value); return this; }
        public Tokens UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));
        public Tokens UInt(uint value) => Bytes(BitConverter.GetBytes(value));
        public Tokens Long(long value) => Bytes(BitConverter.GetBytes(value));
        public Tokens Chars(string value) => Bytes(Encoding.Unicode.GetBytes(value));
        public Tokens BVarChar(string value) => Byte(value.Length).Chars(value);

        public Tokens TypeInfo(Type type) =>
            type == typeof(int) ? Byte(0x26).Byte(4)
            : type == typeof(short) ? Byte(0x26).Byte(1)
            : type == typeof(string) ? Byte(0xE7).UShort(0xFFFF).Bytes(Collation)
            : type == typeof(DateTime) ? Byte(0x6F).Byte(8)
            : throw new NotSupportedException($"column type {type}");

        public Tokens Value(Type type, object value)
        {
            if (type == typeof(string))
            {
                if (value is not string text) return Long(-1);
                var bytes = Encoding.Unicode.GetBytes(text);
                Long(bytes.Length);
                if (bytes.Length > 0) UInt((uint)bytes.Length).Bytes(bytes);
                return UInt(0);
            }
            if (value == null || value is DBNull) return Byte(0);
            if (type == typeof(int)) return Byte(4).UInt((uint)(int)value);
            if (type == typeof(short)) return Byte(1).Byte((short)value);
            var time = (DateTime)value;
            return Byte(8).UInt((uint)(time.Date - new DateTime(1900, 1, 1)).Days).UInt((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
        }
    }
}
