// SqlServerStub (stand-in for SQL Server): one client link. Reads TDS messages (packets up to the EOM bit), answers
// prelogin (no encryption), login, SQL batches and sp_executesql RPC calls with the tokens SqlClient reads.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    public sealed class TdsSession
    {
        private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        private const byte IntN = 0x26, BigIntN = 0x7F, DateTimeN = 0x6F, FloatN = 0x6D, BitN = 0x68, NVarChar = 0xE7, VarChar = 0xA7, NChar = 0xEF, Char = 0xAF;
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const ushort DoneCount = 0x10, DoneError = 0x02, DoneAttention = 0x20;
        private const int PacketSize = 4096;
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        // The collation the stand-in announces: Chinese_PRC_CI_AS, so SqlClient sends varchar values in GBK (936).
        private static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        private static readonly Encoding VarCharEncoding;

        private readonly TcpClient _Client;
        private readonly NetworkStream _Stream;
        private readonly Database _Database;

        static TdsSession()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            VarCharEncoding = Encoding.GetEncoding(936);
        }

        public TdsSession(TcpClient client, Database database)
        {
            _Client = client;
            _Stream = client.GetStream();
            _Database = database;
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    switch (type)
                    {
                        case PreLogin: Send(PreLoginReply()); break;
                        case Login7: Send(LoginReply(message)); break;
                        case SqlBatch: Send(Respond(message, false)); break;
                        case Rpc: Send(Respond(message, true)); break;
                        case Attention: Send(new Tokens().Done(Done, DoneAttention, 0, 0).ToArray()); break;
                        default: return;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _Client.Close();
            }
        }

        #region Messages

        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadFully(header))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(body))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private bool ReadFully(byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = _Stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private void Send(byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                // Replies are always cut into 4096-byte packets, the size announced at login,
                // whatever packet size the client asked for, whereas SQL Server uses the size the
                // client requests.
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // The session id in the header is 51 for every packet of every session, where SQL
                // Server gives each session its own.
                packet[5] = 51;
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                _Stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        #endregion

        #region Prelogin and login

        private static byte[] PreLoginReply()
        {
            // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT 0, THREADID empty, MARS off.
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            Tokens reply = new Tokens();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                reply.Byte((byte)i).UShortBigEndian(offset).UShortBigEndian(options[i].Length);
                offset += options[i].Length;
            }
            reply.Byte(0xFF);
            foreach (byte[] option in options)
            {
                reply.Bytes(option);
            }
            return reply.ToArray();
        }

        /// <summary>
        /// Login never checks the user name or password, so any login succeeds, and the database
        /// named in LOGIN7 is reported back without checking that it exists. SQL Server rejects
        /// wrong credentials and unknown databases.
        /// </summary>
        private static byte[] LoginReply(byte[] login)
        {
            // The database the client asks for: offset and length (in characters) at bytes 68 and 70 of LOGIN7.
            int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
            string database = length > 0 ? Encoding.Unicode.GetString(login, offset, length * 2) : "master";
            return new Tokens()
                .EnvChange(1, Tokens.BVarChar(database), Tokens.BVarChar("master"))
                .EnvChange(7, Tokens.BVarByte(Collation), Tokens.BVarByte(new byte[0]))
                .EnvChange(4, Tokens.BVarChar(PacketSize.ToString(CultureInfo.InvariantCulture)), Tokens.BVarChar(PacketSize.ToString(CultureInfo.InvariantCulture)))
                .LoginAck()
                .Done(Done, 0, 0, 0)
                .ToArray();
        }

        #endregion

        #region Statements

        private byte[] Respond(byte[] message, bool rpc)
        {
            Result result;
            try
            {
                Reader reader = new Reader(message);
                reader.Skip((int)reader.UInt32() - 4); // ALL_HEADERS
                // A batch's whole text goes to Database.Execute as one statement and gets a single
                // result, where SQL Server sends a result set or row count for each statement in
                // the batch.
                result = rpc ? ExecuteSql(reader) : _Database.Execute(Encoding.Unicode.GetString(reader.Rest()), new Dictionary<string, object>());
            }
            catch (Exception ex)
            {
                // Any failure, including a SQLite syntax error, becomes error 50000 at class 16
                // with the exception's text, not the error number and message SQL Server would
                // give.
                return new Tokens().Error(ex.Message).Done(rpc ? DoneProc : Done, DoneError, 0, 0).ToArray();
            }

            Tokens tokens = new Tokens();
            byte[] types = null;
            if (result.Names != null)
            {
                types = result.Types.Select((t, i) => TypeOf(t, result.Rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull)))).ToArray();
                tokens.Columns(result.Names, types, Collation);
                foreach (object[] row in result.Rows)
                {
                    tokens.Row(row, types);
                }
            }
            ushort command = (ushort)(types != null ? 0xC1 : 0xC5);
            if (!rpc)
            {
                return tokens.Done(Done, DoneCount, command, result.Affected).ToArray();
            }
            return tokens.Done(DoneInProc, DoneCount, command, result.Affected).ReturnStatus(0).Done(DoneProc, 0, 0, 0).ToArray();
        }

        /// <summary>An sp_executesql call: the statement, the parameter declarations, then the values by name.</summary>
        private Result ExecuteSql(Reader reader)
        {
            ushort nameLength = reader.UInt16();
            // Only sp_executesql is served, either by name or by the procedure id 10 that TDS
            // assigns it. Any other procedure call fails as not found, though SQL Server would run
            // it.
            string procedure = nameLength == 0xFFFF ? (reader.UInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(reader.Take(nameLength * 2));
            if (!string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
            }
            reader.UInt16(); // option flags

            List<KeyValuePair<string, object>> values = new List<KeyValuePair<string, object>>();
            HashSet<string> defaulted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!reader.End)
            {
                string name = Encoding.Unicode.GetString(reader.Take(reader.Byte() * 2));
                byte status = reader.Byte();
                object value = reader.Value();
                // A parameter whose value the client left out (null, not DBNull) is marked "default".
                if ((status & 0x02) != 0)
                {
                    defaulted.Add(name);
                }
                values.Add(new KeyValuePair<string, object>(name, value));
            }

            string statement = (string)values[0].Value;
            string declarations = values.Count > 1 ? (string)values[1].Value : string.Empty;
            Dictionary<string, object> parameters = values.Skip(2).ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
            foreach (Match declared in Regex.Matches(declarations, @"(@\w+)\s"))
            {
                string name = declared.Groups[1].Value;
                if (!parameters.ContainsKey(name) || defaulted.Contains(name))
                {
                    throw new InvalidOperationException(string.Format("The parameterized query '({0})' expects the parameter '{1}', which was not supplied.", declarations, name));
                }
            }
            return _Database.Execute(statement, parameters);
        }

        /// <summary>The TDS type a result column is sent as, from its declared SQLite type or else its first value.</summary>
        private static byte TypeOf(string declared, object sample)
        {
            string type = declared.ToLowerInvariant();
            if (type.Contains("bigint") || (type.Length == 0 && sample is long))
            {
                return BigIntN;
            }
            if (type.Contains("int"))
            {
                return IntN;
            }
            if (type.Contains("date") || type.Contains("time"))
            {
                return DateTimeN;
            }
            if (type.Contains("real") || type.Contains("floa") || type.Contains("doub") || (type.Length == 0 && sample is double))
            {
                return FloatN;
            }
            // Every declared type not matched above, such as bit, decimal or binary columns, goes
            // out as nvarchar text, where SQL Server sends each column's own type.
            return NVarChar;
        }

        #endregion

        #region Reading parameters

        private sealed class Reader
        {
            private readonly byte[] _Data;
            private int _Position;

            public Reader(byte[] data)
            {
                _Data = data;
            }

            public bool End { get { return _Position >= _Data.Length; } }

            public byte Byte() { return _Data[_Position++]; }

            public ushort UInt16() { ushort v = BitConverter.ToUInt16(_Data, _Position); _Position += 2; return v; }

            public uint UInt32() { uint v = BitConverter.ToUInt32(_Data, _Position); _Position += 4; return v; }

            public void Skip(int count) { _Position += count; }

            public byte[] Take(int count)
            {
                byte[] bytes = new byte[count];
                Buffer.BlockCopy(_Data, _Position, bytes, 0, count);
                _Position += count;
                return bytes;
            }

            public byte[] Rest() { return Take(_Data.Length - _Position); }

            /// <summary>A parameter's TYPE_INFO and value, for the types SqlClient sends for strings, integers, floats, bits and datetimes.</summary>
            public object Value()
            {
                byte type = Byte();
                switch (type)
                {
                    case IntN:
                    case FloatN:
                    case BitN:
                    case DateTimeN:
                        Byte(); // maximum length
                        int length = Byte();
                        if (length == 0)
                        {
                            return null;
                        }
                        byte[] bytes = Take(length);
                        switch (type)
                        {
                            case IntN: return length == 8 ? BitConverter.ToInt64(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : length == 2 ? BitConverter.ToInt16(bytes, 0) : (long)bytes[0];
                            case FloatN: return length == 8 ? BitConverter.ToDouble(bytes, 0) : BitConverter.ToSingle(bytes, 0);
                            case BitN: return bytes[0] != 0;
                            default: return SqlEpoch.AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) / 0.3));
                        }
                    case NVarChar:
                    case VarChar:
                    case NChar:
                    case Char:
                        ushort maximum = UInt16();
                        Skip(5); // collation
                        byte[] text = maximum == 0xFFFF ? Plp() : Chars();
                        if (text == null)
                        {
                            return null;
                        }
                        return type == NVarChar || type == NChar ? Encoding.Unicode.GetString(text) : VarCharEncoding.GetString(text);
                    default:
                        throw new NotSupportedException(string.Format("Parameter type 0x{0:X2} is not supported by this stand-in.", type));
                }
            }

            private byte[] Chars()
            {
                ushort length = UInt16();
                return length == 0xFFFF ? null : Take(length);
            }

            private byte[] Plp()
            {
                ulong total = BitConverter.ToUInt64(Take(8), 0);
                if (total == ulong.MaxValue)
                {
                    return null;
                }
                MemoryStream chunks = new MemoryStream();
                for (uint chunk = UInt32(); chunk != 0; chunk = UInt32())
                {
                    chunks.Write(Take((int)chunk), 0, (int)chunk);
                }
                return chunks.ToArray();
            }
        }

        #endregion

        #region Writing tokens

        private sealed class Tokens
        {
            private readonly MemoryStream _Data = new MemoryStream();

            public byte[] ToArray() { return _Data.ToArray(); }

            public Tokens Byte(byte value) { _Data.WriteByte(value); return this; }

            public Tokens Bytes(byte[] value) { _Data.Write(value, 0, value.Length); return this; }

            public Tokens UShort(int value) { return Bytes(BitConverter.GetBytes((ushort)value)); }

            public Tokens UShortBigEndian(int value) { return Byte((byte)(value >> 8)).Byte((byte)value); }

            public Tokens Int(int value) { return Bytes(BitConverter.GetBytes(value)); }

            public static byte[] BVarChar(string value)
            {
                return new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();
            }

            public static byte[] BVarByte(byte[] value)
            {
                return new[] { (byte)value.Length }.Concat(value).ToArray();
            }

            public Tokens EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                return Byte(0xE3).UShort(1 + newValue.Length + oldValue.Length).Byte(type).Bytes(newValue).Bytes(oldValue);
            }

            public Tokens LoginAck()
            {
                byte[] name = BVarChar("Microsoft SQL Server");
                // Interface SQL_TSQL, TDS 7.4 (sent big-endian), program name and version 15.0.2000.
                return Byte(0xAD).UShort(1 + 4 + name.Length + 4).Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).Bytes(name).Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
            }

            public Tokens Done(byte token, ushort status, ushort command, long count)
            {
                return Byte(token).UShort(status).UShort(command).Bytes(BitConverter.GetBytes(count));
            }

            public Tokens ReturnStatus(int value)
            {
                return Byte(0x79).Int(value);
            }

            public Tokens Error(string message)
            {
                byte[] text = Encoding.Unicode.GetBytes(message);
                byte[] server = BVarChar("SqlServerStub");
                // Number 50000, state 1, class 16, message, server, no procedure, line 1.
                return Byte(0xAA).UShort(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4)
                    .Int(50000).Byte(1).Byte(16).UShort(message.Length).Bytes(text).Bytes(server).Byte(0).Int(1);
            }

            public Tokens Columns(string[] names, byte[] types, byte[] collation)
            {
                Byte(0x81).UShort(names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    Int(0).UShort(0x0001).Byte(types[i] == BigIntN ? IntN : types[i]); // user type, nullable
                    switch (types[i])
                    {
                        case IntN: Byte(4); break;
                        case BigIntN: Byte(8); break;
                        case DateTimeN: Byte(8); break;
                        case FloatN: Byte(8); break;
                        default: UShort(8000).Bytes(collation); break;
                    }
                    Bytes(BVarChar(names[i]));
                }
                return this;
            }

            public Tokens Row(object[] values, byte[] types)
            {
                Byte(0xD1);
                for (int i = 0; i < values.Length; i++)
                {
                    object value = values[i] is DBNull ? null : values[i];
                    switch (types[i])
                    {
                        case IntN:
                            if (value == null) Byte(0); else Byte(4).Int(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                            break;
                        case BigIntN:
                            if (value == null) Byte(0); else Byte(8).Bytes(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)));
                            break;
                        case FloatN:
                            if (value == null) Byte(0); else Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
                            break;
                        case DateTimeN:
                            if (value == null)
                            {
                                Byte(0);
                                break;
                            }
                            DateTime time = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                            Byte(8).Int((time.Date - SqlEpoch).Days).Int((int)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                            break;
                        default:
                            if (value == null)
                            {
                                UShort(0xFFFF);
                                break;
                            }
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                            UShort(text.Length).Bytes(text);
                            break;
                    }
                }
                return this;
            }
        }

        #endregion
    }
}
