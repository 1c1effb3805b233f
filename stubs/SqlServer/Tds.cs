// Stand-in for SQL Server (see Program.cs): the TDS 7.4 protocol as System.Data.SqlClient speaks it:
// PRELOGIN (no encryption), LOGIN7, SQL batches, RPC calls of sp_executesql, and the result sets,
// row counts and errors that answer them.
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

class TdsConnection
{
    // The collation the server announces: LCID 0x0804 (Chinese, code page 936), so varchar text
    // keeps its Chinese characters.
    private static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
    private static readonly Encoding VarcharEncoding;
    private readonly NetworkStream stream;
    private readonly Engine engine;
    private Session session;
    private int packetSize = 4096;

    static TdsConnection()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        VarcharEncoding = Encoding.GetEncoding(936);
    }

    public TdsConnection(TcpClient client, Engine engine)
    {
        stream = client.GetStream();
        this.engine = engine;
    }

    public void Serve()
    {
        try
        {
            while (true)
            {
                byte[] message = ReadMessage(out byte type);
                if (message == null) return;
                switch (type)
                {
                    case 0x12: Prelogin(); break;
                    case 0x10: Login(message); break;
                    case 0x01: Batch(message); break;
                    case 0x03: Rpc(message); break;
                    case 0x06: Send(Done(0xFD, 0x20, 0, 0)); break;
                    default: return;
                }
            }
        }
        catch (Exception ex)
        {
            // A connection that fails ends alone; the listener serves the others.
            if (ex is not IOException) Console.Error.WriteLine(ex);
        }
        finally
        {
            session?.Dispose();
            stream.Dispose();
        }
    }

    /// <summary>Reads the packets of one message and joins their data.</summary>
    private byte[] ReadMessage(out byte type)
    {
        MemoryStream data = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadFully(header)) return null;
            type = header[0];
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadFully(body)) return null;
            data.Write(body);
            if ((header[1] & 0x01) != 0) return data.ToArray();
        }
    }

    private bool ReadFully(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>Sends a reply, cut into packets of the agreed size.</summary>
    private void Send(byte[] data)
    {
        int chunk = packetSize - 8;
        byte id = 1;
        for (int offset = 0; offset == 0 || offset < data.Length; offset += chunk, id++)
        {
            int length = Math.Min(chunk, data.Length - offset);
            bool last = offset + length >= data.Length;
            byte[] packet = new byte[length + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = id;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet);
        }
    }

    /// <summary>
    /// The reply ignores what the client's PRELOGIN asked for and always answers that encryption is
    /// not supported and MARS is off, where SQL Server can negotiate TLS and MARS, so a client that
    /// requires encryption cannot connect here.
    /// </summary>
    private void Prelogin()
    {
        // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS (off).
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        byte[] tokens = { 0, 1, 2, 3, 4 };
        MemoryStream reply = new MemoryStream();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            reply.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        reply.WriteByte(0xFF);
        foreach (byte[] option in options) reply.Write(option);
        Send(reply.ToArray());
    }

    private void Login(byte[] login)
    {
        // LOGIN7 is read only for its packet size and database name; the user name and password
        // are never checked, so any login naming a database in engine.Files succeeds, unlike SQL
        // Server, which authenticates it.
        packetSize = Math.Clamp(BitConverter.ToInt32(login, 8), 512, 32767);
        int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
        string database = length == 0 ? engine.DefaultDatabase : Encoding.Unicode.GetString(login, offset, length * 2);
        TokenWriter w = new TokenWriter();
        if (!engine.Files.ContainsKey(database))
        {
            w.Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            w.Write(Done(0xFD, 0x02, 0, 0));
            Send(w.ToArray());
            return;
        }
        session = new Session(engine, database);
        w.EnvChange(1, Unicode(database), Unicode("master"));
        w.EnvChange(7, Prefixed(Collation), new byte[] { 0 });
        w.EnvChange(4, Unicode(packetSize.ToString(CultureInfo.InvariantCulture)), Unicode("4096"));
        MemoryStream ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.Write(Unicode("SqlServerStandIn"));
        ack.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        w.Byte(0xAD);
        w.UShort(ack.Length);
        w.Write(ack.ToArray());
        w.Write(Done(0xFD, 0, 0, 0));
        Send(w.ToArray());
    }

    private static byte[] Unicode(string text)
    {
        byte[] chars = Encoding.Unicode.GetBytes(text);
        return Prefixed(chars, text.Length);
    }

    private static byte[] Prefixed(byte[] bytes, int length = -1)
    {
        byte[] result = new byte[bytes.Length + 1];
        result[0] = (byte)(length < 0 ? bytes.Length : length);
        bytes.CopyTo(result, 1);
        return result;
    }

    private static int SkipHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

    private void Batch(byte[] message)
    {
        int start = SkipHeaders(message);
        Answer(Encoding.Unicode.GetString(message, start, message.Length - start), new Dictionary<string, object>(), false);
    }

    /// <summary>sp_executesql: its first parameter is the statement, its second the declarations, then the values.</summary>
    private void Rpc(byte[] message)
    {
        // Every RPC is handled as sp_executesql: the procedure name or id is skipped unread, and
        // each parameter's status byte, which marks output parameters, is ignored, so a call to
        // any other procedure runs as if it were sp_executesql.
        Reader r = new Reader(message, SkipHeaders(message));
        int nameLength = r.UShort();
        if (nameLength == 0xFFFF) r.UShort();
        else r.Skip(nameLength * 2);
        r.UShort();
        List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
        while (!r.End)
        {
            string name = Encoding.Unicode.GetString(r.Bytes(r.Byte() * 2));
            r.Byte();
            values.Add(new KeyValuePair<string, object>(name, r.Value()));
        }
        Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, object> p in values.Skip(2)) parameters[p.Key] = p.Value;
        Answer((string)values[0].Value, parameters, true);
    }

    private void Answer(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        TokenWriter w = new TokenWriter();
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        ushort status = 0;
        try
        {
            foreach (Result result in session.Run(sql, parameters))
            {
                if (result.IsQuery) w.Rows(result);
                w.Write(Done(done, 0x11, result.IsQuery ? 0xC1 : 0, result.Count));
            }
        }
        catch (Exception ex)
        {
            // An error drops the result sets of the statements that already ran in the same
            // request, so the client sees only the error, while SQL Server still sends the results
            // of the statements before it.
            w = new TokenWriter();
            w.Error(ex is SqlError e ? e.Number : 50000, ex.Message);
            status = 0x02;
        }
        if (rpc)
        {
            w.Byte(0x79);
            w.Int(0);
        }
        w.Write(Done(rpc ? (byte)0xFE : (byte)0xFD, status, 0, 0));
        Send(w.ToArray());
    }

    private static byte[] Done(byte token, ushort status, int command, long count)
    {
        TokenWriter w = new TokenWriter();
        w.Byte(token);
        w.UShort(status);
        w.UShort(command);
        w.Long(count);
        return w.ToArray();
    }

    /// <summary>The values of RPC parameters, by their TDS type.</summary>
    private class Reader
    {
        private readonly byte[] data;
        private int position;

        public Reader(byte[] data, int position)
        {
            this.data = data;
            this.position = position;
        }

        public bool End => position >= data.Length;
        public byte Byte() => data[position++];
        public void Skip(int count) => position += count;

        public byte[] Bytes(int count)
        {
            byte[] result = new byte[count];
            Array.Copy(data, position, result, 0, count);
            position += count;
            return result;
        }

        public int UShort() => BitConverter.ToUInt16(Bytes(2));
        public int Int() => BitConverter.ToInt32(Bytes(4));
        public long Long() => BitConverter.ToInt64(Bytes(8));

        public object Value()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x1F: return null;
                case 0x30: return (long)Byte();
                case 0x32: return (long)Byte();
                case 0x34: return (long)BitConverter.ToInt16(Bytes(2));
                case 0x38: return (long)Int();
                case 0x7F: return Long();
                case 0x3B: return (double)BitConverter.ToSingle(Bytes(4));
                case 0x3E: return BitConverter.ToDouble(Bytes(8));
                case 0x3D: return DateTimeValue(8);
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    Byte();
                    return Variable(type, Byte());
                case 0x6A: case 0x6C:
                    Skip(2);
                    int scale = Byte(), length = Byte();
                    if (length == 0) return null;
                    bool positive = Byte() == 1;
                    byte[] magnitude = Bytes(length - 1);
                    decimal number = 0;
                    for (int i = magnitude.Length - 1; i >= 0; i--) number = number * 256 + magnitude[i];
                    return (double)((positive ? number : -number) / (decimal)Math.Pow(10, scale));
                case 0x28:
                    return Byte() == 0 ? null : Translator.Canonical(Date());
                case 0x2A:
                    int precision = Byte(), size = Byte();
                    if (size == 0) return null;
                    byte[] time = Bytes(size - 3);
                    long ticks = 0;
                    for (int i = time.Length - 1; i >= 0; i--) ticks = ticks * 256 + time[i];
                    return Translator.Canonical(Date().AddTicks(ticks * (long)Math.Pow(10, 7 - precision)));
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    bool max = UShort() == 0xFFFF;
                    // The collation that a varchar or text parameter carries is skipped, and Text
                    // always decodes its bytes as code page 936, where SQL Server decodes by the
                    // collation sent.
                    if (type != 0xA5 && type != 0xAD) Skip(5);
                    byte[] bytes = max ? Plp() : Sized(UShort(), 0xFFFF);
                    return Text(type, bytes);
                case 0x22: case 0x23: case 0x63:
                    Skip(4);
                    if (type != 0x22) Skip(5);
                    return Text(type, Sized(Int(), -1));
                default:
                    throw new SqlError(50000, $"The SQL Server stand-in does not read parameters of TDS type 0x{type:X2}.");
            }
        }

        private static object Text(byte type, byte[] bytes)
        {
            if (bytes == null) return null;
            if (type == 0xA5 || type == 0xAD || type == 0x22) return bytes;
            return type == 0xE7 || type == 0xEF || type == 0x63 ? Encoding.Unicode.GetString(bytes) : VarcharEncoding.GetString(bytes);
        }

        private byte[] Sized(int length, int nullLength) => length == nullLength ? null : Bytes(length);

        private byte[] Plp()
        {
            if ((ulong)Long() == ulong.MaxValue) return null;
            MemoryStream result = new MemoryStream();
            for (int chunk = Int(); chunk != 0; chunk = Int()) result.Write(Bytes(chunk));
            return result.ToArray();
        }

        private DateTime Date()
        {
            byte[] days = Bytes(3);
            return new DateTime(1, 1, 1).AddDays(days[0] | (days[1] << 8) | (days[2] << 16));
        }

        private object DateTimeValue(int length)
        {
            if (length == 4) return Translator.Canonical(new DateTime(1900, 1, 1).AddDays(UShort()).AddMinutes(UShort()));
            int days = Int();
            uint ticks = (uint)Int();
            return Translator.Canonical(new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3)));
        }

        private object Variable(byte type, int length)
        {
            if (length == 0) return null;
            switch (type)
            {
                case 0x26:
                    return length switch { 1 => (long)Byte(), 2 => (long)BitConverter.ToInt16(Bytes(2)), 4 => (long)Int(), _ => Long() };
                case 0x68:
                    return (long)Byte();
                case 0x6D:
                    return length == 4 ? BitConverter.ToSingle(Bytes(4)) : BitConverter.ToDouble(Bytes(8));
                case 0x6E:
                    return length == 4 ? Int() / 10000.0 : (((long)Int() << 32) | (uint)Int()) / 10000.0;
                case 0x6F:
                    return DateTimeValue(length);
                default:
                    return new Guid(Bytes(16)).ToString();
            }
        }
    }

    /// <summary>Writes the tokens of a reply.</summary>
    private class TokenWriter
    {
        private readonly MemoryStream data = new MemoryStream();

        public byte[] ToArray() => data.ToArray();
        public void Write(byte[] bytes) => data.Write(bytes);
        public void Byte(int value) => data.WriteByte((byte)value);
        public void UShort(long value) => Write(BitConverter.GetBytes((ushort)value));
        public void Int(int value) => Write(BitConverter.GetBytes(value));
        public void Long(long value) => Write(BitConverter.GetBytes(value));

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(1 + newValue.Length + oldValue.Length);
            Byte(type);
            Write(newValue);
            Write(oldValue);
        }

        public void Error(int number, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Unicode("SqlServerStandIn");
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4);
            Int(number);
            Byte(1);
            Byte(16);
            UShort(message.Length);
            Write(text);
            Write(server);
            Byte(0);
            Int(1);
        }

        /// <summary>COLMETADATA and one ROW a row; each column's type comes from its declared type, else from its values.</summary>
        public void Rows(Result result)
        {
            char[] kinds = new char[result.Names.Length];
            Byte(0x81);
            UShort(kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                kinds[i] = Kind(result.DeclaredTypes[i], result.Rows.Select(r => r[i]));
                Int(0);
                UShort(0x0001);
                // Column types are reduced to a few. Smallint and tinyint go out as int; decimal,
                // numeric, real and money as float; every date type as datetime; binaries as
                // varbinary(max); text as nvarchar(max). Clients therefore read double and
                // DateTime where SQL Server would give decimal, its own date types or the declared
                // length.
                switch (kinds[i])
                {
                    case 'i': Write(new byte[] { 0x26, 4 }); break;
                    case 'l': Write(new byte[] { 0x26, 8 }); break;
                    case 'b': Write(new byte[] { 0x68, 1 }); break;
                    case 'f': Write(new byte[] { 0x6D, 8 }); break;
                    case 'd': Write(new byte[] { 0x6F, 8 }); break;
                    case 'x': Write(new byte[] { 0xA5, 0xFF, 0xFF }); break;
                    default: Write(new byte[] { 0xE7, 0xFF, 0xFF }); Write(Collation); break;
                }
                Write(Unicode(result.Names[i]));
            }
            foreach (object[] row in result.Rows)
            {
                Byte(0xD1);
                for (int i = 0; i < kinds.Length; i++) Cell(kinds[i], row[i]);
            }
        }

        private static char Kind(string declared, IEnumerable<object> values)
        {
            switch (declared?.ToLowerInvariant())
            {
                case "int": case "smallint": case "tinyint": return 'i';
                case "bigint": return 'l';
                case "bit": return 'b';
                case "decimal": case "numeric": case "float": case "real": case "money": return 'f';
                case "datetime": case "date": case "smalldatetime": case "datetime2": return 'd';
                case "image": case "varbinary": case "binary": return 'x';
                case string type when Translator.IsText(type) && type != "text": return 't';
            }
            List<object> present = values.Where(v => v != null).ToList();
            if (present.Count == 0) return declared == "INTEGER" ? 'i' : 't';
            if (present.Any(v => v is string)) return 't';
            if (present.Any(v => v is byte[])) return 'x';
            if (present.Any(v => v is double)) return 'f';
            return present.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 'i' : 'l';
        }

        private void Cell(char kind, object value)
        {
            try
            {
                switch (kind)
                {
                    case 'i': if (value == null) Byte(0); else { Byte(4); Int(Convert.ToInt32(value, CultureInfo.InvariantCulture)); } return;
                    case 'l': if (value == null) Byte(0); else { Byte(8); Long(Convert.ToInt64(value, CultureInfo.InvariantCulture)); } return;
                    case 'b': if (value == null) Byte(0); else { Byte(1); Byte(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0 ? 1 : 0); } return;
                    case 'f': if (value == null) Byte(0); else { Byte(8); Write(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture))); } return;
                    case 'd':
                        if (value is not string text || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d)) { Byte(0); return; }
                        TimeSpan sinceBase = d - new DateTime(1900, 1, 1);
                        Byte(8);
                        Int(sinceBase.Days);
                        Int((int)Math.Min(Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3), 25919999));
                        return;
                }
            }
            catch (FormatException)
            {
                Byte(0);
                return;
            }
            byte[] bytes = value == null ? null : kind == 'x' ? value as byte[] ?? Encoding.UTF8.GetBytes(value.ToString())
                : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (bytes == null)
            {
                Long(-1);
                return;
            }
            Long(bytes.Length);
            if (bytes.Length > 0)
            {
                Int(bytes.Length);
                Write(bytes);
            }
            Int(0);
        }
    }
}
