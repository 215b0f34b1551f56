/*
 * Stand-in for SQL Server (TDS 7.4 on 127.0.0.1), serving what Mono's System.Data.SqlClient sends
 * for this program's calls and no more: PRELOGIN (encryption not supported), LOGIN7 checked
 * against the user and password it was given at its start, the table DDL of EnsureTable, TRUNCATE
 * TABLE and DELETE FROM, SqlBulkCopy's metadata query, "insert bulk" and bulk-load rows, the
 * attention that SqlBulkCopy sends when it is done, and the transaction manager's begin, commit and
 * rollback. A rollback, or a connection closed inside a transaction, puts back the rows each table
 * had when the transaction began.
 * Tables live in memory; after each change a table is written to <storeDir>/<table>.tsv, a header
 * line and one tab-separated line a row. Its collation is Turkish_CI_AS, so varchar is code page 1254.
 */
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

namespace ZalraRix.Stubs
{
    /// <summary>
    /// Start accepts connections on one background thread and serves each client on its own thread
    /// in Serve. Serve reads a whole TDS message, answers it by message type into a buffer, and
    /// sends that buffer as response packets. All connections share the table map, which is read
    /// and changed under its lock. Each connection also keeps the table named by the last "insert
    /// bulk", which the next bulk-load message fills. Inside a transaction it keeps an undo map:
    /// Touch fills it before a table's first change, and Rollback replays it on a rollback request
    /// or when the connection ends. A SqlError replaces the partial answer with ERROR and DONE
    /// tokens.
    /// </summary>
    internal sealed class SqlServerStandIn
    {
        private static readonly byte[] Collation = { 0x1F, 0x04, 0xD0, 0x00, 0x00 };
        private static readonly Encoding VarcharEncoding = Encoding.GetEncoding(1254);
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        private readonly TcpListener _listener;
        private readonly string _user;
        private readonly string _password;
        private readonly string _storeDir;
        private readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);

        private sealed class Column
        {
            public string Name;
            public string Type;
            public int Length;
            public bool Identity;
        }

        private sealed class Table
        {
            public string Name;
            public List<Column> Columns = new List<Column>();
            public List<object[]> Rows = new List<object[]>();
            public int NextId = 1;
        }

        private sealed class SqlError : Exception
        {
            public readonly int Number;
            public SqlError(int number, string message) : base(message) { Number = number; }
        }

        internal SqlServerStandIn(int port, string user, string password, string storeDir)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _user = user;
            _password = password;
            _storeDir = storeDir;
        }

        internal void Start()
        {
            // Tables are not read back from the .tsv files, so each start begins with no tables,
            // whereas SQL Server keeps its tables across restarts.
            Directory.CreateDirectory(_storeDir);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = _listener.AcceptTcpClient(); }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        internal void Stop()
        {
            _listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            Table bulkTarget = null;
            Dictionary<Table, Table> undo = null; // in a transaction: each changed table as it was at its begin
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] msg;
                    while ((msg = ReadMessage(stream, out type)) != null)
                    {
                        var w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                        if (type == 0x12)
                        {
                            Console.WriteLine("sql: PRELOGIN");
                            WritePreloginResponse(w);
                        }
                        else if (type == 0x10)
                        {
                            string user = Login7Field(msg, 40);
                            Console.WriteLine("sql: LOGIN7 user " + user);
                            if (user != _user || Login7Password(msg) != _password)
                            {
                                WriteError(w, 18456, 14, "Login failed for user '" + user + "'.");
                                WriteDone(w, 0x02, 0);
                                Send(stream, w);
                                return;
                            }
                            // Any database name in LOGIN7 is accepted and echoed, with master for
                            // an empty one; SQL Server refuses a database that does not exist with
                            // error 4060.
                            WriteLoginAck(w, Login7Field(msg, 68));
                        }
                        else
                        {
                            try
                            {
                                if (type == 0x01)
                                    bulkTarget = Batch(w, msg, bulkTarget, undo);
                                else if (type == 0x07 && bulkTarget != null)
                                    WriteDone(w, 0x10, BulkLoad(msg, bulkTarget, undo));
                                else if (type == 0x0E)
                                    undo = TransactionRequest(w, msg, undo);
                                else if (type == 0x06)
                                    WriteDone(w, 0x20, 0);
                                else
                                    throw new SqlError(50000, "The stand-in does not serve TDS message type " + type + ".");
                            }
                            catch (SqlError ex)
                            {
                                Console.WriteLine("sql: error " + ex.Number + ": " + ex.Message);
                                w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                                WriteError(w, ex.Number, 16, ex.Message);
                                WriteDone(w, 0x02, 0);
                            }
                        }
                        Send(stream, w);
                    }
                }
                catch (IOException)
                {
                    // the client closed the connection
                }
                finally
                {
                    Rollback(undo);
                }
            }
        }

        /// <summary>Serves TM_BEGIN_XACT (5), TM_COMMIT_XACT (7) and TM_ROLLBACK_XACT (8); returns the new undo map.</summary>
        private Dictionary<Table, Table> TransactionRequest(BinaryWriter w, byte[] msg, Dictionary<Table, Table> undo)
        {
            ushort request = BitConverter.ToUInt16(msg, BitConverter.ToInt32(msg, 0));
            Console.WriteLine("sql: transaction request " + request);
            // Every transaction gets the same descriptor 1, where SQL Server hands each
            // transaction a descriptor of its own.
            byte[] descriptor = BitConverter.GetBytes(1L);
            if (request == 5 && undo == null)
            {
                WriteEnvChange(w, 8, descriptor, new byte[0]);
                undo = new Dictionary<Table, Table>();
            }
            else if ((request == 7 || request == 8) && undo != null)
            {
                if (request == 8)
                    Rollback(undo);
                WriteEnvChange(w, (byte)(request + 2), new byte[0], descriptor);
                undo = null;
            }
            else
            {
                throw new SqlError(3902, "The stand-in does not serve transaction request " + request + " here.");
            }
            WriteDone(w, 0, 0);
            return undo;
        }

        /// <summary>Keeps a copy of the table as it was before its first change in the transaction.</summary>
        private static void Touch(Dictionary<Table, Table> undo, Table table)
        {
            if (undo != null && !undo.ContainsKey(table))
                undo.Add(table, new Table { Rows = new List<object[]>(table.Rows), NextId = table.NextId });
        }

        private void Rollback(Dictionary<Table, Table> undo)
        {
            if (undo == null)
                return;
            lock (_tables)
            {
                foreach (KeyValuePair<Table, Table> saved in undo)
                {
                    // The saved row list replaces the table's rows as a whole, so rows that other
                    // connections wrote to that table in the meantime are dropped as well; SQL
                    // Server undoes only this transaction's own changes.
                    saved.Key.Rows = saved.Value.Rows;
                    saved.Key.NextId = saved.Value.NextId;
                    Save(saved.Key);
                }
            }
        }

        private Table Batch(BinaryWriter w, byte[] msg, Table bulkTarget, Dictionary<Table, Table> undo)
        {
            int headers = BitConverter.ToInt32(msg, 0);
            string sql = Encoding.Unicode.GetString(msg, headers, msg.Length - headers).Trim();
            Console.WriteLine("sql: batch " + sql);
            Match m;
            if ((m = Regex.Match(sql, @"^IF OBJECT_ID\(N'([^']+)'.*?CREATE TABLE\s+([^\s(]+)\s*\((.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase)).Success)
            {
                lock (_tables)
                {
                    string name = TableName(m.Groups[1].Value);
                    if (!_tables.ContainsKey(name))
                    {
                        var table = new Table { Name = name };
                        // Only columns written as [name] [type] with an optional (length) and
                        // IDENTITY are taken; NULL, NOT NULL, keys, defaults and other clauses are
                        // never enforced, unlike SQL Server.
                        foreach (Match c in Regex.Matches(m.Groups[3].Value, @"\[(\w+)\]\s+\[(\w+)\](?:\((\w+)\))?(\s+IDENTITY)?", RegexOptions.IgnoreCase))
                        {
                            table.Columns.Add(new Column
                            {
                                Name = c.Groups[1].Value,
                                Type = c.Groups[2].Value.ToLowerInvariant(),
                                Length = !c.Groups[3].Success ? 0 : c.Groups[3].Value.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.Parse(c.Groups[3].Value),
                                Identity = c.Groups[4].Success
                            });
                        }
                        _tables.Add(name, table);
                        Save(table);
                    }
                }
                WriteDone(w, 0, 0);
            }
            else if ((m = Regex.Match(sql, @"^(TRUNCATE TABLE|DELETE FROM)\s+([^\s;]+)\s*;?$", RegexOptions.IgnoreCase)).Success)
            {
                Table table = Find(m.Groups[2].Value);
                int count;
                lock (_tables)
                {
                    Touch(undo, table);
                    count = table.Rows.Count;
                    table.Rows.Clear();
                    if (m.Groups[1].Value.StartsWith("T", StringComparison.OrdinalIgnoreCase))
                        table.NextId = 1;
                    Save(table);
                }
                WriteDone(w, 0x10, count);
            }
            else if ((m = Regex.Match(sql, @"^select @@trancount; SET FMTONLY ON select \* from (\S+) SET FMTONLY OFF exec \S*sp_tablecollations_100 N'[^']*'$", RegexOptions.IgnoreCase)).Success)
            {
                Table table = Find(m.Groups[1].Value);
                WriteColMetadata(w, new[] { new Column { Name = "", Type = "int" } });
                w.Write((byte)0xD1);
                w.Write(undo == null ? 0 : 1);
                WriteDone(w, 0x11, 1);
                WriteColMetadata(w, table.Columns);
                WriteDone(w, 0x01, 0);
                WriteColMetadata(w, new[]
                {
                    new Column { Name = "colid", Type = "int" },
                    new Column { Name = "name", Type = "nvarchar", Length = 128 },
                    new Column { Name = "tds_collation_100", Type = "varbinary", Length = 5 },
                    new Column { Name = "collation_name", Type = "nvarchar", Length = 128 }
                });
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    bool text = table.Columns[i].Type == "varchar";
                    w.Write((byte)0xD1);
                    w.Write(i + 1);
                    WriteUsBytes(w, Encoding.Unicode.GetBytes(table.Columns[i].Name));
                    WriteUsBytes(w, text ? Collation : null);
                    WriteUsBytes(w, text ? Encoding.Unicode.GetBytes("Turkish_CI_AS") : null);
                }
                WriteDone(w, 0x10, table.Columns.Count);
            }
            else if ((m = Regex.Match(sql, @"^insert bulk (\S+) \(", RegexOptions.IgnoreCase)).Success)
            {
                WriteDone(w, 0, 0);
                return Find(m.Groups[1].Value);
            }
            else
            {
                throw new SqlError(50000, "The stand-in does not serve this statement: " + sql);
            }
            return bulkTarget;
        }

        /// <summary>Reads the bulk-load message: the client's COLMETADATA, its ROW tokens and DONE.</summary>
        private int BulkLoad(byte[] msg, Table table, Dictionary<Table, Table> undo)
        {
            var r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
            if (r.ReadByte() != 0x81)
                throw new SqlError(4804, "Bulk load data does not start with COLMETADATA.");
            var sent = new List<KeyValuePair<int, ushort>>();
            var ordinals = new List<int>();
            int count = r.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                r.ReadUInt32();
                r.ReadUInt16();
                byte type = r.ReadByte();
                ushort max = 0;
                if (type == 0xA7 || type == 0xE7 || type == 0xA5)
                    max = r.ReadUInt16();
                if (type == 0xA7 || type == 0xE7)
                    r.ReadBytes(5);
                string name = new string(r.ReadChars(r.ReadByte()));
                int ordinal = table.Columns.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (ordinal < 0)
                    throw new SqlError(207, "Invalid column name '" + name + "'.");
                sent.Add(new KeyValuePair<int, ushort>(type, max));
                ordinals.Add(ordinal);
            }

            var rows = new List<object[]>();
            byte token;
            while ((token = r.ReadByte()) == 0xD1)
            {
                var row = new object[table.Columns.Count];
                for (int i = 0; i < sent.Count; i++)
                    row[ordinals[i]] = ReadValue(r, sent[i].Key, sent[i].Value);
                rows.Add(row);
            }
            if (token != 0xFD)
                throw new SqlError(4804, "Unexpected token " + token + " in bulk load data.");

            lock (_tables)
            {
                Touch(undo, table);
                int identity = table.Columns.FindIndex(c => c.Identity);
                foreach (object[] row in rows)
                {
                    if (identity >= 0)
                        row[identity] = table.NextId++;
                    table.Rows.Add(row);
                }
                Save(table);
            }
            Console.WriteLine("sql: bulk load of " + rows.Count + " rows into " + table.Name);
            return rows.Count;
        }

        private static object ReadValue(BinaryReader r, int type, ushort max)
        {
            switch (type)
            {
                case 0x38:
                    return r.ReadInt32();
                case 0x32:
                    return r.ReadByte() != 0;
                case 0x3D:
                    int days = r.ReadInt32();
                    return SqlEpoch.AddDays(days).AddMilliseconds(Math.Round(r.ReadUInt32() * 10 / 3.0));
                case 0xA7:
                    if (max != 0xFFFF)
                    {
                        ushort length = r.ReadUInt16();
                        return length == 0xFFFF ? null : VarcharEncoding.GetString(r.ReadBytes(length));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue)
                        return null;
                    var plp = new MemoryStream();
                    for (int chunk; (chunk = r.ReadInt32()) != 0;)
                        plp.Write(r.ReadBytes(chunk), 0, chunk);
                    return VarcharEncoding.GetString(plp.ToArray());
                // Only int, bit, datetime and varchar are read here, where SQL Server takes bulk
                // data of every column type.
                default:
                    throw new SqlError(4804, "The stand-in does not read bulk data of TDS type " + type + ".");
            }
        }

        private Table Find(string name)
        {
            Table table;
            lock (_tables)
            {
                if (_tables.TryGetValue(TableName(name), out table))
                    return table;
            }
            throw new SqlError(208, "Invalid object name '" + name + "'.");
        }

        private static string TableName(string name)
        {
            name = name.Replace("[", "").Replace("]", "");
            return name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name;
        }

        private void Save(Table table)
        {
            var text = new StringBuilder(string.Join("\t", table.Columns.Select(c => c.Name))).Append('\n');
            foreach (object[] row in table.Rows)
            {
                text.Append(string.Join("\t", row.Select(v =>
                    v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    : v is bool ? ((bool)v ? "1" : "0")
                    : Convert.ToString(v, CultureInfo.InvariantCulture)))).Append('\n');
            }
            File.WriteAllText(Path.Combine(_storeDir, table.Name + ".tsv"), text.ToString(), new UTF8Encoding(false));
        }

        private static string Login7Field(byte[] msg, int at)
        {
            return Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, at), BitConverter.ToUInt16(msg, at + 2) * 2);
        }

        private static string Login7Password(byte[] msg)
        {
            var bytes = new byte[BitConverter.ToUInt16(msg, 46) * 2];
            int start = BitConverter.ToUInt16(msg, 44);
            for (int i = 0; i < bytes.Length; i++)
            {
                int b = msg[start + i] ^ 0xA5;
                bytes[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            return Encoding.Unicode.GetString(bytes);
        }

        private static void WritePreloginResponse(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT and MARS, each with a big-endian offset
            // and length, then the terminator and the data.
            byte[] options = { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF };
            w.Write(options);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 });
        }

        private static void WriteLoginAck(BinaryWriter w, string database)
        {
            byte[] db = Encoding.Unicode.GetBytes(database.Length > 0 ? database : "master");
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + db.Length));
            w.Write((byte)1);
            w.Write((byte)(db.Length / 2));
            w.Write(db);
            w.Write((byte)0);
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + Collation.Length));
            w.Write((byte)7);
            w.Write((byte)Collation.Length);
            w.Write(Collation);
            w.Write((byte)0);
            byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + name.Length));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write((byte)(name.Length / 2));
            w.Write(name);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(w, 0, 0);
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write((byte)newValue.Length);
            w.Write(newValue);
            w.Write((byte)oldValue.Length);
            w.Write(oldValue);
        }

        private static void WriteColMetadata(BinaryWriter w, IList<Column> columns)
        {
            w.Write((byte)0x81);
            w.Write((ushort)columns.Count);
            foreach (Column c in columns)
            {
                w.Write(0);
                w.Write((ushort)(c.Identity ? 0x10 : 0x08));
                switch (c.Type)
                {
                    case "int": w.Write((byte)0x38); break;
                    case "bit": w.Write((byte)0x32); break;
                    case "datetime": w.Write((byte)0x3D); break;
                    case "varbinary": w.Write((byte)0xA5); w.Write((ushort)c.Length); break;
                    case "nvarchar": w.Write((byte)0xE7); w.Write((ushort)(c.Length * 2)); w.Write(Collation); break;
                    case "varchar": w.Write((byte)0xA7); w.Write((ushort)(c.Length < 0 ? 0xFFFF : c.Length)); w.Write(Collation); break;
                    default: throw new SqlError(50000, "The stand-in does not serve columns of type " + c.Type + ".");
                }
                w.Write((byte)c.Name.Length);
                w.Write(c.Name.ToCharArray());
            }
        }

        private static void WriteUsBytes(BinaryWriter w, byte[] value)
        {
            w.Write((ushort)(value == null ? 0xFFFF : value.Length));
            if (value != null)
                w.Write(value);
        }

        private static void WriteError(BinaryWriter w, int number, byte severity, string message)
        {
            byte[] server = Encoding.Unicode.GetBytes("stand-in");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write(severity);
            w.Write((ushort)message.Length);
            w.Write(message.ToCharArray());
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
        }

        private static void WriteDone(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0xC1);
            w.Write(count);
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header))
                    return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            }
            return true;
        }

        /// <summary>Sends what w holds as tabular-result packets of at most 4096 bytes.</summary>
        private static void Send(Stream stream, BinaryWriter w)
        {
            // Packets are cut at 4096 bytes without a packet-size ENVCHANGE at login, and the SPID
            // bytes stay zero; SQL Server uses the size agreed at login and its session id.
            byte[] data = ((MemoryStream)w.BaseStream).ToArray();
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(4088, data.Length - offset);
                var packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }
    }
}
