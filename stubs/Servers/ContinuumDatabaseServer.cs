// Stand-in for the Continuum SQL Server database: speaks the part of TDS that System.Data.SqlClient
// uses (PRELOGIN without encryption, LOGIN7, sp_executesql RPC) and runs each statement as it is on
// a SQLite file, sending the rows back as TDS columns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Servers
{
    /// <summary>
    /// TDS listener on 127.0.0.1 backed by a SQLite file.
    /// </summary>
    public class ContinuumDatabaseServer : IDisposable
    {
        private const int TicksPerDay = 300 * 86400;
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        // VERSION 15.0.2000 and ENCRYPTION 0x02 (not supported).
        private static readonly byte[] PreloginReply = { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02 };

        private enum ColumnKind { Text, Int, DateTime }

        private readonly TcpListener _listener;
        private readonly string _connectionString;

        public ContinuumDatabaseServer(int port, string databaseFile)
        {
            _connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
            if (!File.Exists(databaseFile))
            {
                using var schema = new StreamReader(typeof(ContinuumDatabaseServer).Assembly.GetManifestResourceStream("continuum.sql"));
                using var connection = new SqliteConnection(_connectionString);
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = schema.ReadToEnd();
                command.ExecuteNonQuery();
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The port listened on (useful when 0 was asked for).
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        byte type = ReadMessage(stream, out byte[] message);
                        byte[] reply = type switch
                        {
                            0x12 => PreloginReply,
                            0x10 => LoginReply(),
                            0x03 => RunRpc(message),
                            _ => null
                        };
                        // Any other message type, a SQL batch or an attention among them, gets no
                        // reply at all, whereas SQL Server answers both.
                        if (reply != null)
                        {
                            WriteMessage(stream, reply);
                        }
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        private static byte ReadMessage(Stream stream, out byte[] message)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(data);
                payload.Write(data);
            }
            while ((header[1] & 0x01) == 0);
            message = payload.ToArray();
            return header[0];
        }

        private static void WriteMessage(Stream stream, byte[] payload)
        {
            int offset = 0;
            for (byte packetId = 1; ; packetId++)
            {
                int size = Math.Min(4096 - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                int length = size + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0x00, 0x33, packetId, 0x00 });
                stream.Write(payload, offset, size);
                offset += size;
                if (last)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Every LOGIN7 is answered with success whatever user, password or database it names; SQL
        /// Server checks them and refuses a bad login.
        /// </summary>
        private static byte[] LoginReply()
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            // ENVCHANGE: SQL collation.
            writer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
            writer.Write(Collation);
            writer.Write((byte)0x00);
            const string programName = "Continuum";
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + 2 * programName.Length + 4));
            writer.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(writer, programName);
            writer.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            WriteDone(writer, 0x0000, 0);
            return buffer.ToArray();
        }

        private byte[] RunRpc(byte[] message)
        {
            try
            {
                return Query(message);
            }
            catch (Exception exception)
            {
                var buffer = new MemoryStream();
                var writer = new BinaryWriter(buffer);
                string text = exception.Message;
                writer.Write((byte)0xAA);
                writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * text.Length + 1 + 1 + 4));
                // Every failure is reported as error 50000, state 1, severity 16 with the
                // exception's message, whether it comes from SQLite or from this code, not under
                // SQL Server's own error numbers.
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write((ushort)text.Length);
                writer.Write(Encoding.Unicode.GetBytes(text));
                WriteBVarChar(writer, "");
                WriteBVarChar(writer, "");
                writer.Write(1);
                WriteDone(writer, 0x0002, 0);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Runs an sp_executesql request: @stmt, @params, then the named parameters.
        /// </summary>
        private byte[] Query(byte[] message)
        {
            // Unlike SQL Server, the procedure named in the request is never checked, and the
            // statement text runs as SQLite SQL, so only SQL both dialects accept behaves alike.
            var reader = new BinaryReader(new MemoryStream(message));
            // ALL_HEADERS (its length includes itself), 0xFFFF, the procedure id and the option flags.
            reader.BaseStream.Position = reader.ReadUInt32() + 6;
            var parameters = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadByte()));
                reader.ReadByte();
                byte type = reader.ReadByte();
                object value;
                if (type == 0xE7)
                {
                    reader.ReadBytes(2 + 5);
                    int length = reader.ReadUInt16();
                    value = length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                }
                else if (type == 0x6F)
                {
                    reader.ReadByte();
                    value = reader.ReadByte() == 0 ? null : ReadDateTime(reader).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                }
                else
                {
                    // Only nvarchar and datetime parameters are read; SQL Server also takes other
                    // types, such as int, which are refused here.
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported.");
                }
                parameters.Add(new KeyValuePair<string, object>(name, value));
            }

            // Each request opens its own SQLite connection, so no transaction or temporary table
            // lasts from one request to the next, unlike a SQL Server session.
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = (string)parameters[0].Value;
            foreach (var parameter in parameters.Skip(2))
            {
                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
            }
            using SqliteDataReader dataReader = command.ExecuteReader();
            var kinds = new ColumnKind[dataReader.FieldCount];
            string[] declaredTypes = Enumerable.Range(0, kinds.Length).Select(dataReader.GetDataTypeName).ToArray();
            var rows = new List<object[]>();
            while (dataReader.Read())
            {
                var row = new object[dataReader.FieldCount];
                dataReader.GetValues(row);
                rows.Add(row);
            }

            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.Write((byte)0x81);
            writer.Write((ushort)kinds.Length);
            // Result columns are typed from the returned values, not from the table, and come back
            // only as datetime, int or nvarchar, so a bit or decimal column of SQL Server arrives
            // here as int or text.
            for (int column = 0; column < kinds.Length; column++)
            {
                // Declared DATETIME columns are datetime; a column of integers alone (a computed
                // column has no declared type) is int; anything else is text.
                kinds[column] = declaredTypes[column].StartsWith("DATETIME", StringComparison.OrdinalIgnoreCase) ? ColumnKind.DateTime
                    : rows.All(row => row[column] is long || row[column] is DBNull) && rows.Any(row => row[column] is long) ? ColumnKind.Int
                    : ColumnKind.Text;
                writer.Write(0u);
                writer.Write((ushort)0x0001);
                switch (kinds[column])
                {
                    case ColumnKind.DateTime:
                        writer.Write(new byte[] { 0x6F, 0x08 });
                        break;
                    case ColumnKind.Int:
                        writer.Write(new byte[] { 0x26, 0x04 });
                        break;
                    default:
                        writer.Write(new byte[] { 0xE7, 0x40, 0x1F });
                        writer.Write(Collation);
                        break;
                }
                WriteBVarChar(writer, dataReader.GetName(column));
            }
            foreach (object[] row in rows)
            {
                writer.Write((byte)0xD1);
                for (int column = 0; column < kinds.Length; column++)
                {
                    object value = row[column];
                    if (kinds[column] == ColumnKind.Text)
                    {
                        byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        writer.Write((ushort)(text?.Length ?? 0xFFFF));
                        writer.Write(text ?? Array.Empty<byte>());
                    }
                    else if (value is DBNull)
                    {
                        writer.Write((byte)0);
                    }
                    else if (kinds[column] == ColumnKind.Int)
                    {
                        writer.Write((byte)4);
                        writer.Write((int)(long)value);
                    }
                    else
                    {
                        DateTime time = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                        long ticks = (long)Math.Round((time - BaseDate).TotalMilliseconds * 0.3);
                        writer.Write((byte)8);
                        writer.Write((int)(ticks / TicksPerDay));
                        writer.Write((uint)(ticks % TicksPerDay));
                    }
                }
            }
            WriteDone(writer, 0x0010, rows.Count);
            return buffer.ToArray();
        }

        /// <summary>
        /// Reads days since 1900-01-01 and 1/300 s since midnight, rounded to the millisecond.
        /// </summary>
        private static DateTime ReadDateTime(BinaryReader reader)
        {
            int days = reader.ReadInt32();
            uint ticks = reader.ReadUInt32();
            return BaseDate.AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3));
        }

        private static void WriteBVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter writer, ushort status, long rowCount)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0x00C1);
            writer.Write(rowCount);
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
