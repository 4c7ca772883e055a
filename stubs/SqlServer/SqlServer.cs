// Stand-in for SQL Server: a small TDS server on loopback that answers System.Data.SqlClient with
// what SqlEngine runs on SQLite. No TLS, no Windows login, no transactions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public sealed class SqlServer : IDisposable
    {
        const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly SqlEngine engine = new SqlEngine();
        readonly TcpListener listener;

        /// <summary>The loopback port it listens on (a free one when started with port 0).</summary>
        public int Port { get; }

        /// <summary>Runs each script, then serves clients on 127.0.0.1:port until disposed.</summary>
        public SqlServer(int port, params string[] scripts)
        {
            foreach (string script in scripts)
                engine.RunScript(script);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(AcceptClients);
        }

        async Task AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = ReadMessage(stream, out type);
                        if (message == null)
                            return;
                        Send(stream, Answer(type, message));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Joins the packets of one message; null when the client has gone.</summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        static void Send(Stream stream, byte[] tokens)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, tokens.Length - offset);
                bool last = offset + length == tokens.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(tokens, offset, packet, 8, length);
                stream.Write(packet);
                offset += length;
            } while (offset < tokens.Length);
        }

        byte[] Answer(byte type, byte[] message)
        {
            MemoryStream tokens = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(tokens, Encoding.Unicode);
            switch (type)
            {
                case PreLogin:
                    // VERSION (6 bytes) and ENCRYPTION = 2, not supported, so no TLS follows.
                    writer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                                              0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 });
                    break;
                case Login7:
                    // Any SQL login is taken: the collation, then LOGINACK for TDS 7.4.
                    writer.Write((byte)0xE3);
                    writer.Write((ushort)8);
                    writer.Write(new byte[] { 0x07, 0x05 });
                    writer.Write(Collation);
                    writer.Write((byte)0x00);
                    const string name = "SQL Server stand-in";
                    writer.Write((byte)0xAD);
                    writer.Write((ushort)(1 + 4 + 1 + 2 * name.Length + 4));
                    writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
                    WriteName(writer, name);
                    writer.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
                    WriteDone(writer, 0, 0);
                    break;
                case SqlBatch:
                case Rpc:
                    Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    List<StatementResult> results = new List<StatementResult>();
                    try
                    {
                        string sql = type == SqlBatch ? SqlText(message) : ReadRpc(message, parameters);
                        // Execution stops at the first failing statement and only the results
                        // gathered before it are sent, whereas SQL Server goes on with the batch
                        // after a statement-terminating error such as a constraint violation.
                        engine.Execute(sql, parameters, results);
                    }
                    catch (Exception e)
                    {
                        WriteResults(writer, results, true);
                        WriteError(writer, e.Message);
                        WriteDone(writer, DoneError, 0);
                        break;
                    }
                    WriteResults(writer, results, false);
                    break;
                case Attention:
                    WriteDone(writer, DoneAttention, 0);
                    break;
                default:
                    throw new IOException("TDS message type " + type + " is not served.");
            }
            writer.Flush();
            return tokens.ToArray();
        }

        /// <summary>A SQL batch: ALL_HEADERS, whose first 4 bytes give its length, then the text.</summary>
        static string SqlText(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        /// <summary>
        /// An RPC of sp_executesql: the statement and the parameter declaration, then the named
        /// parameters, which go into parameters. Returns the statement.
        /// </summary>
        static string ReadRpc(byte[] message, Dictionary<string, object> parameters)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = BitConverter.ToInt32(message, 0);
            ushort nameLength = reader.ReadUInt16();
            // Only an RPC that calls procedure id 10 (sp_executesql) is served here; SQL Server
            // also runs RPCs that call other procedures or give the procedure by name.
            if (nameLength != 0xFFFF || reader.ReadUInt16() != 10)
                throw new NotSupportedException("Only sp_executesql is served.");
            reader.ReadUInt16(); // option flags

            List<object> unnamed = new List<object>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte(); // status
                object value = ReadValue(reader);
                if (name.Length == 0)
                    unnamed.Add(value);
                else
                    parameters[name] = value;
            }
            return (string)unnamed[0];
        }

        static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return null;
                        case 1: return (long)reader.ReadByte();
                        case 2: return (long)reader.ReadInt16();
                        case 4: return (long)reader.ReadInt32();
                        default: return reader.ReadInt64();
                    }
                case 0x6D: // FLTN
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return null;
                        case 4: return (double)reader.ReadSingle();
                        default: return reader.ReadDouble();
                    }
                case 0xE7: // NVARCHAR
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5); // collation
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = reader.ReadUInt16();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                    }
                    // nvarchar(max): a total length, then chunks up to a zero length.
                    if (reader.ReadUInt64() == ulong.MaxValue)
                        return null;
                    MemoryStream text = new MemoryStream();
                    for (uint chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                        text.Write(reader.ReadBytes((int)chunk));
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    throw new NotSupportedException("Parameters of TDS type 0x" + type.ToString("X2") + " are not served.");
            }
        }

        /// <summary>Each statement's result set, then its DONE; only the last DONE ends the reply.</summary>
        static void WriteResults(BinaryWriter writer, List<StatementResult> results, bool more)
        {
            if (results.Count == 0 && !more)
                WriteDone(writer, 0, 0);
            for (int i = 0; i < results.Count; i++)
            {
                StatementResult result = results[i];
                if (result.Names != null)
                    WriteRows(writer, result);
                ushort status = (ushort)(result.Count != null ? DoneCount : 0);
                if (more || i < results.Count - 1)
                    status |= DoneMore;
                WriteDone(writer, status, result.Count ?? 0);
            }
        }

        static void WriteRows(BinaryWriter writer, StatementResult result)
        {
            writer.Write((byte)0x81); // COLMETADATA
            writer.Write((ushort)result.Names.Length);
            for (int i = 0; i < result.Names.Length; i++)
            {
                writer.Write(0); // user type
                // Every column is declared nullable, and every text column goes out as
                // nvarchar(max) whatever the table declares, unlike SQL Server, which sends each
                // column's own nullability and declared length.
                writer.Write((ushort)0x0001); // nullable
                switch (result.Types[i])
                {
                    case ColumnType.Real:
                    case ColumnType.Float:
                        writer.Write((byte)0x6D);
                        writer.Write((byte)Size(result.Types[i]));
                        break;
                    case ColumnType.NVarChar:
                        writer.Write((byte)0xE7);
                        writer.Write((ushort)0xFFFF); // nvarchar(max)
                        writer.Write(Collation);
                        break;
                    default:
                        writer.Write((byte)0x26);
                        writer.Write((byte)Size(result.Types[i]));
                        break;
                }
                WriteName(writer, result.Names[i]);
            }

            foreach (object[] row in result.Rows)
            {
                writer.Write((byte)0xD1); // ROW
                for (int i = 0; i < row.Length; i++)
                {
                    object value = row[i] is DBNull ? null : row[i];
                    ColumnType type = result.Types[i];
                    if (type == ColumnType.NVarChar)
                    {
                        if (value == null)
                        {
                            writer.Write(ulong.MaxValue);
                            continue;
                        }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        writer.Write((ulong)text.Length);
                        if (text.Length > 0)
                        {
                            writer.Write(text.Length);
                            writer.Write(text);
                        }
                        writer.Write(0);
                        continue;
                    }
                    if (value == null)
                    {
                        writer.Write((byte)0);
                        continue;
                    }
                    writer.Write((byte)Size(type));
                    switch (type)
                    {
                        case ColumnType.SmallInt: writer.Write(Convert.ToInt16(value)); break;
                        case ColumnType.Int: writer.Write(Convert.ToInt32(value)); break;
                        case ColumnType.BigInt: writer.Write(Convert.ToInt64(value)); break;
                        case ColumnType.Real: writer.Write(Convert.ToSingle(value)); break;
                        default: writer.Write(Convert.ToDouble(value)); break;
                    }
                }
            }
        }

        static int Size(ColumnType type)
        {
            switch (type)
            {
                case ColumnType.SmallInt: return 2;
                case ColumnType.Int:
                case ColumnType.Real: return 4;
                default: return 8;
            }
        }

        static void WriteName(BinaryWriter writer, string name)
        {
            writer.Write((byte)name.Length);
            writer.Write(Encoding.Unicode.GetBytes(name));
        }

        static void WriteDone(BinaryWriter writer, ushort status, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0); // current command
            writer.Write(count);
        }

        /// <summary>An ERROR token of class 16, which the client throws as SqlException.</summary>
        static void WriteError(BinaryWriter writer, string text)
        {
            const string server = "stand-in";
            byte[] message = Encoding.Unicode.GetBytes(text);
            writer.Write((byte)0xAA);
            writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + 2 * server.Length + 1 + 4));
            writer.Write(50000); // number
            writer.Write((byte)1); // state
            writer.Write((byte)16); // class
            writer.Write((ushort)(message.Length / 2));
            writer.Write(message);
            WriteName(writer, server);
            writer.Write((byte)0); // procedure
            writer.Write(1); // line
        }

        public void Dispose()
        {
            listener.Stop();
            engine.Dispose();
        }
    }
}
