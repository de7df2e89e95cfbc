// Stand-in for SQL Server, which no machine here and no served package can be: it listens on 127.0.0.1,
// speaks as much TDS 7.4 as System.Data.SqlClient uses for this project's calls (PRELOGIN without TLS,
// LOGIN7, SQL batches, sp_executesql, transaction requests), and runs the SQL on SQLite through
// Microsoft.Data.Sqlite. Written from the project's calls and the MS-TDS specification.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public class TdsServer
    {
        private readonly TcpListener listener;
        private readonly string connectionString;

        // A database file that does not exist yet is made from the SQL files, in their order.
        public TdsServer(int port, string databaseFile, params string[] setupFiles)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile }.ToString();
            if (!File.Exists(databaseFile))
                using (SqliteConnection db = new SqliteConnection(connectionString))
                {
                    db.Open();
                    foreach (string file in setupFiles)
                        using (SqliteCommand command = db.CreateCommand())
                        {
                            command.CommandText = ToSqlite(File.ReadAllText(file));
                            command.ExecuteNonQuery();
                        }
                }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        // Listens at once; each connection is served on a background thread with its own SQLite connection.
        public void Start()
        {
            listener.Start();
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        return;
                    }
                    Thread session = new Thread(() => new Session(client, connectionString).Run());
                    session.IsBackground = true;
                    session.Start();
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        // The T-SQL that SQLite lacks, and only that: SELECT TOP n, and an IDENTITY key.
        public static string ToSqlite(string sql)
        {
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (top.Success)
                sql = "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;
            return Regex.Replace(sql, @"\bint\s+IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY", RegexOptions.IgnoreCase);
        }
    }

    internal class Session
    {
        // Packet and token types of MS-TDS.
        private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, TransactionManager = 0x0E, PreLogin = 0x12;
        private const byte ColMetadata = 0x81, Row = 0xD1, Error = 0xAA, EnvChange = 0xE3, LoginAck = 0xAD, ReturnStatus = 0x79;
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20, SelectCommand = 0xC1;
        private const byte IntN = 0x26, FloatN = 0x6D, NVarChar = 0xE7, NChar = 0xEF;
        // SQL_Latin1_General_CP1_CI_AS
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly SqliteConnection db;
        private SqliteTransaction transaction;
        private long transactionId;
        private int packetSize = 4096;
        private byte packetId;
        private readonly MemoryStream response = new MemoryStream();
        private readonly BinaryWriter w;

        public Session(TcpClient client, string connectionString)
        {
            this.client = client;
            stream = client.GetStream();
            db = new SqliteConnection(connectionString);
            w = new BinaryWriter(response);
        }

        public void Run()
        {
            try
            {
                db.Open();
                while (true)
                {
                    byte type, status;
                    byte[] message = ReadMessage(out type, out status);
                    if (message == null)
                        break;
                    if ((status & 0x08) != 0)
                        ResetConnection();
                    switch (type)
                    {
                        case PreLogin:
                            PreLoginReply();
                            break;
                        case Login7:
                            Login(message);
                            break;
                        case SqlBatch:
                            int headers = BitConverter.ToInt32(message, 0);
                            Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<SqliteParameter>(), false);
                            break;
                        case Rpc:
                            ExecuteSql(message);
                            break;
                        case TransactionManager:
                            TransactionRequest(message);
                            break;
                        case Attention:
                            // Each request runs to its end before the next message is read, so an
                            // attention here cancels nothing and is only acknowledged, while SQL
                            // Server stops the running request.
                            WriteDone(Done, DoneAttention, 0, 0);
                            break;
                    }
                    Send();
                }
            }
            catch (IOException)
            {
                // the client went away
            }
            catch (Exception e)
            {
                Console.WriteLine("Session ended: " + e);
            }
            finally
            {
                transaction?.Dispose();
                db.Dispose();
                client.Close();
            }
        }

        // A whole message: the packets' payloads up to the one marked end of message; null at the end of the stream.
        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            bool first = true;
            while (true)
            {
                if (!ReadFully(header))
                    return null;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(payload))
                    return null;
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        // Sends the tokens written so far, if any, as one reply message cut into packets.
        private void Send()
        {
            byte[] data = response.ToArray();
            if (data.Length == 0)
                return;
            response.SetLength(0);
            int offset = 0;
            do
            {
                int size = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + size == data.Length;
                byte[] packet = new byte[size + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[5] = 0x33;
                packet[6] = ++packetId;
                Array.Copy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            }
            while (offset < data.Length);
        }

        private void PreLoginReply()
        {
            // VERSION, ENCRYPTION (not supported: no TLS), INSTOPT, MARS (off), then their data.
            byte[] options = { 0x00, 0x00, 0x15, 0x00, 0x06, 0x01, 0x00, 0x1B, 0x00, 0x01, 0x02, 0x00, 0x1C, 0x00, 0x01, 0x04, 0x00, 0x1D, 0x00, 0x01, 0xFF };
            w.Write(options);
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x02, 0x00, 0x00 });
        }

        // Any login is let in; the database it names and the packet size it asks for are taken.
        private void Login(byte[] message)
        {
            int requested = BitConverter.ToInt32(message, 8);
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
            WriteEnvChange(1, database, "master");
            WriteEnvChange(7, Collation, new byte[0]);
            WriteEnvChange(4, requested.ToString(), packetSize.ToString());
            long start = StartToken(LoginAck);
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar("Microsoft SQL Server");
            w.Write(new byte[] { 0x0F, 0x00, 0x07, 0xD0 });
            EndToken(start);
            WriteDone(Done, 0, 0, 0);
            Send();
            packetSize = requested;
        }

        // A pooled connection handed out again: nothing of its last user's transaction is kept.
        private void ResetConnection()
        {
            // Only the open transaction is dropped, and disposing it rolls it back; SQL Server's
            // reset also clears the rest of the session's state.
            transaction?.Dispose();
            transaction = null;
            WriteEnvChange(18, new byte[0], new byte[0]);
        }

        // RPC sp_executesql: @stmt, @params, then a value for each parameter the statement names.
        private void ExecuteSql(byte[] message)
        {
            int p = BitConverter.ToInt32(message, 0);
            ushort nameLength = BitConverter.ToUInt16(message, p);
            p += 2;
            string procedure = nameLength == 0xFFFF ? "#" + BitConverter.ToUInt16(message, p) : Encoding.Unicode.GetString(message, p, nameLength * 2);
            p += nameLength == 0xFFFF ? 2 : nameLength * 2;
            p += 2;
            try
            {
                // Any other stored procedure is answered with an error, where SQL Server would run
                // it; "#10" is the procedure id that MS-TDS gives sp_executesql when a client
                // sends the id instead of the name.
                if (procedure != "#10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException("Only sp_executesql is served, not " + procedure + ".");
                List<SqliteParameter> values = new List<SqliteParameter>();
                while (p < message.Length)
                {
                    string name = Encoding.Unicode.GetString(message, p + 1, message[p] * 2);
                    p += 1 + message[p] * 2 + 1;
                    if ((message[p - 1] & 0x02) != 0)   // fDefaultValue: the parameter came with no value
                        throw new ArgumentException("The parameterized query expects the parameter '" + name + "', which was not supplied.");
                    values.Add(new SqliteParameter(name, (object)ReadValue(message, ref p) ?? DBNull.Value));
                }
                Execute((string)values[0].Value, values.Skip(2).ToList(), true);
            }
            catch (Exception e) when (e is NotSupportedException || e is ArgumentException)
            {
                WriteError(e.Message);
                WriteDone(DoneProc, DoneError, 0, 0);
            }
        }

        // A parameter's TYPE_INFO and value: NVARCHAR and NCHAR, whole or in PLP chunks.
        private static string ReadValue(byte[] message, ref int p)
        {
            byte type = message[p];
            // Only NVARCHAR and NCHAR parameters are read, so an int or date parameter ends the
            // call with an error, where SQL Server accepts every TDS type.
            if (type != NVarChar && type != NChar)
                throw new NotSupportedException("Parameters of type 0x" + type.ToString("X2") + " are not served.");
            bool plp = BitConverter.ToUInt16(message, p + 1) == 0xFFFF;
            p += 8;
            if (!plp)
            {
                ushort length = BitConverter.ToUInt16(message, p);
                p += 2;
                if (length == 0xFFFF)
                    return null;
                p += length;
                return Encoding.Unicode.GetString(message, p - length, length);
            }
            ulong total = BitConverter.ToUInt64(message, p);
            p += 8;
            if (total == ulong.MaxValue)
                return null;
            MemoryStream value = new MemoryStream();
            for (uint chunk; (chunk = BitConverter.ToUInt32(message, p)) != 0; p += (int)chunk)
            {
                p += 4;
                value.Write(message, p, (int)chunk);
            }
            p += 4;
            return Encoding.Unicode.GetString(value.ToArray());
        }

        private void Execute(string sql, List<SqliteParameter> parameters, bool rpc)
        {
            byte statementDone = rpc ? DoneInProc : Done;
            try
            {
                using (SqliteCommand command = db.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = TdsServer.ToSqlite(sql);
                    command.Parameters.AddRange(parameters);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                WriteResult(reader, statementDone);
                        }
                        while (reader.NextResult());
                        // A batch of several statements ends in a single DONE carrying
                        // SqliteDataReader's total of rows affected, where SQL Server sends one
                        // DONE for each statement.
                        if (rpc)
                        {
                            if (reader.RecordsAffected >= 0)
                                WriteDone(DoneInProc, DoneMore | DoneCount, 0, reader.RecordsAffected);
                            w.Write(ReturnStatus);
                            w.Write(0);
                            WriteDone(DoneProc, 0, 0, 0);
                        }
                        else
                            WriteDone(Done, reader.RecordsAffected >= 0 ? DoneCount : (ushort)0, 0, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (SqliteException e)
            {
                WriteError(e.Message);
                WriteDone(rpc ? DoneProc : Done, DoneError, 0, 0);
            }
        }

        // COLMETADATA and the rows: integers as INTN, reals as FLTN, all else as NVARCHAR.
        private void WriteResult(SqliteDataReader reader, byte doneToken)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            // Column types come from the values returned, not from the declared types SQL Server
            // would send. A column with no non-null value, or an empty result, goes out as
            // NVARCHAR. The same column can arrive as int in one result and as bigint in another:
            // values 5 and NULL give a 4-byte INTN, while 5 and 3000000000 give 8 bytes. Text
            // longer than 4000 characters switches the column to NVARCHAR(MAX).
            char[] kinds = new char[reader.FieldCount];
            w.Write(ColMetadata);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                List<object> values = rows.Select(r => r[i]).Where(v => v != DBNull.Value).ToList();
                if (values.Count > 0 && values.All(v => v is long))
                    kinds[i] = values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 'i' : 'l';
                else if (values.Count > 0 && values.All(v => v is long || v is double))
                    kinds[i] = 'f';
                else
                    kinds[i] = values.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? 'p' : 's';
                w.Write(0u);
                w.Write((ushort)0x0001);
                switch (kinds[i])
                {
                    case 'i':
                    case 'l':
                        w.Write(IntN);
                        w.Write((byte)(kinds[i] == 'i' ? 4 : 8));
                        break;
                    case 'f':
                        w.Write(FloatN);
                        w.Write((byte)8);
                        break;
                    default:
                        w.Write(NVarChar);
                        w.Write(kinds[i] == 'p' ? (ushort)0xFFFF : (ushort)8000);
                        w.Write(Collation);
                        break;
                }
                WriteBVarChar(reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write(Row);
                for (int i = 0; i < row.Length; i++)
                    WriteValue(kinds[i], row[i]);
            }
            WriteDone(doneToken, DoneMore | DoneCount, SelectCommand, rows.Count);
        }

        private void WriteValue(char kind, object value)
        {
            bool isNull = value == DBNull.Value;
            switch (kind)
            {
                case 'i':
                    w.Write((byte)(isNull ? 0 : 4));
                    if (!isNull)
                        w.Write((int)(long)value);
                    break;
                case 'l':
                    w.Write((byte)(isNull ? 0 : 8));
                    if (!isNull)
                        w.Write((long)value);
                    break;
                case 'f':
                    w.Write((byte)(isNull ? 0 : 8));
                    if (!isNull)
                        w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    break;
                case 'p':
                    if (isNull)
                    {
                        w.Write(ulong.MaxValue);
                        break;
                    }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        w.Write((uint)text.Length);
                        w.Write(text);
                    }
                    w.Write(0u);
                    break;
                default:
                    if (isNull)
                    {
                        w.Write((ushort)0xFFFF);
                        break;
                    }
                    byte[] chars = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ushort)chars.Length);
                    w.Write(chars);
                    break;
            }
        }

        // Begin, commit and rollback of a local transaction; the SQLite transaction follows them.
        private void TransactionRequest(byte[] message)
        {
            ushort request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
            byte[] descriptor = BitConverter.GetBytes(transactionId);
            try
            {
                // Other requests, such as a savepoint, get a plain DONE and change nothing, where
                // SQL Server would carry them out.
                switch (request)
                {
                    case 5:
                        transaction = db.BeginTransaction();
                        WriteEnvChange(8, BitConverter.GetBytes(++transactionId), new byte[0]);
                        break;
                    case 7:
                    case 8:
                        // A commit or rollback with no open transaction succeeds silently here,
                        // where SQL Server reports an error.
                        if (request == 7)
                            transaction?.Commit();
                        else
                            transaction?.Rollback();
                        transaction?.Dispose();
                        transaction = null;
                        WriteEnvChange((byte)(request == 7 ? 9 : 10), new byte[0], descriptor);
                        break;
                }
                WriteDone(Done, 0, 0, 0);
            }
            catch (SqliteException e)
            {
                WriteError(e.Message);
                WriteDone(Done, DoneError, 0, 0);
            }
        }

        private long StartToken(byte token)
        {
            w.Write(token);
            w.Write((ushort)0);
            return response.Position;
        }

        private void EndToken(long start)
        {
            long end = response.Position;
            response.Position = start - 2;
            w.Write((ushort)(end - start));
            response.Position = end;
        }

        private void WriteBVarChar(string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private void WriteEnvChange(byte type, string newValue, string oldValue)
        {
            long start = StartToken(EnvChange);
            w.Write(type);
            WriteBVarChar(newValue);
            WriteBVarChar(oldValue);
            EndToken(start);
        }

        private void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            long start = StartToken(EnvChange);
            w.Write(type);
            w.Write((byte)newValue.Length);
            w.Write(newValue);
            w.Write((byte)oldValue.Length);
            w.Write(oldValue);
            EndToken(start);
        }

        // SQLite's message as a class 16 error, as SQL Server reports a failing statement.
        private void WriteError(string text)
        {
            long start = StartToken(Error);
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            WriteBVarChar("SqlServer stand-in");
            WriteBVarChar("");
            w.Write(1);
            EndToken(start);
        }

        private void WriteDone(byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }
    }
}
