// Stand-in for SQL Server: a small TDS 7.4 listener on 127.0.0.1 that hands every statement to MariaDB through
// MySqlConnector. It speaks as much of the protocol (MS-TDS) as the web part's SqlClient and FreeTDS send:
// PRELOGIN without encryption, LOGIN7, SQL batches, sp_executesql, prepared statements and named-procedure RPCs,
// the catalog procedures .NET's ODBC calls (sp_pkeys, sp_special_columns), with the T-SQL that MariaDB says
// differently rewritten ([name], TOP n, SET FMTONLY / NO_BROWSETABLE) and MariaDB's errors turned into SQL Server's.
// Usage: dotnet SqlServer.dll [port]   (MariaDB: BELLAREN_MARIADB, a MySqlConnector string)
using System.Data;
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
            string mariaDb = Environment.GetEnvironmentVariable("BELLAREN_MARIADB") ?? "Server=/run/mysqld/mysqld.sock;Protocol=Unix";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server replacement listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => new Session(client, mariaDb).Run());
            }
        }
    }

    // one client connection: reads TDS messages and answers them
    public class Session
    {
        private const int PacketSize = 4096;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string mariaDb;
        private MySqlConnection db;
        private bool fmtOnly;
        private bool browse;
        private bool baseNames;
        private byte packetId;

        public Session(TcpClient client, string mariaDb)
        {
            this.client = client;
            this.mariaDb = mariaDb;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    byte type;
                    byte[] message = ReadMessage(out type);
                    if (message == null) break;
                    var w = new TokenWriter();
                    switch (type)
                    {
                        case 0x12: Prelogin(w); break;
                        case 0x10: if (!Login(message, w)) { Send(w); return; } break;
                        case 0x01: Batch(Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), null, w, false); break;
                        case 0x03: Rpc(message, w); break;
                        // Attention is only acknowledged with a DONE carrying status 0x20:
                        // messages are handled one at a time, so the request it was meant to stop
                        // has already run to its end and nothing is cancelled.
                        case 0x06: w.Done(0x20, 0, 0xFD); break;
                        // Any other message, a transaction-manager request among them, gets a bare
                        // DONE: no transaction is begun and no transaction ENVCHANGE is sent as
                        // SQL Server would send one.
                        default: w.Done(0, 0, 0xFD); break;
                    }
                    Send(w);
                }
            }
            catch (Exception exc) when (exc is IOException || exc is SocketException || exc is ObjectDisposedException)
            {
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc);
            }
            finally
            {
                if (db != null) db.Dispose();
                client.Close();
            }
        }

        // ---------------------------------------------------------------- packets
        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadFully(header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                var body = new byte[length - 8];
                if (!ReadFully(body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private bool ReadFully(byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private void Send(TokenWriter w)
        {
            byte[] data = w.ToArray();
            int offset = 0;
            do
            {
                int size = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + size >= data.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[5] = 0x33;
                packet[6] = ++packetId;
                Array.Copy(data, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < data.Length);
            stream.Flush();
        }

        // ALL_HEADERS in front of SQL batches and RPCs (TDS 7.2 and later): its first DWORD is its length
        private static int HeadersLength(byte[] message)
        {
            if (message.Length < 4) return 0;
            int length = BitConverter.ToInt32(message, 0);
            return length >= 4 && length <= message.Length && message.Length >= 22 && BitConverter.ToInt32(message, 4) == length - 4 ? length : 0;
        }

        // ---------------------------------------------------------------- login
        private void Prelogin(TokenWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
            byte[][] options = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            // ENCRYPTION answers 0x02, not supported, so no TLS handshake follows and LOGIN7
            // arrives in the clear; a client that insists on encryption cannot connect, unlike
            // with SQL Server.
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte((byte)i);
                w.Byte((byte)(offset >> 8)); w.Byte((byte)offset);
                w.Byte(0); w.Byte((byte)options[i].Length);
                offset += options[i].Length;
            }
            w.Byte(0xFF);
            foreach (byte[] option in options) w.Bytes(option);
        }

        private bool Login(byte[] m, TokenWriter w)
        {
            Func<int, string> field = at =>
            {
                int offset = BitConverter.ToUInt16(m, at), length = BitConverter.ToUInt16(m, at + 2);
                return Encoding.Unicode.GetString(m, offset, length * 2);
            };
            string user = field(40), database = field(68);
            int pOffset = BitConverter.ToUInt16(m, 44), pLength = BitConverter.ToUInt16(m, 46) * 2;
            var pwd = new byte[pLength];
            for (int i = 0; i < pLength; i++)
            {
                int b = m[pOffset + i] ^ 0xA5;
                pwd[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            // The login's user, password and database go to MariaDB unchanged, so the accounts are
            // MariaDB's; an empty database leaves the connection with none selected, where SQL
            // Server would use the login's default database.
            var cs = new MySqlConnectionStringBuilder(mariaDb) { UserID = user, Password = Encoding.Unicode.GetString(pwd), Database = database, AllowUserVariables = true };
            try
            {
                db = new MySqlConnection(cs.ConnectionString);
                db.Open();
            }
            catch (MySqlException exc)
            {
                Console.WriteLine("login of " + user + " to " + database + " failed: " + exc.Message);
                w.Message(0xAA, 18456, 1, 14, "Login failed for user '" + user + "'.");
                w.Done(0x02, 0, 0xFD);
                return false;
            }
            w.EnvChange(1, db.Database, "master");
            // The packet size that LOGIN7 asks for is not read: 4096 is always announced and used,
            // where SQL Server would agree to the client's size.
            w.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            w.Byte(0xE3); w.UShort(8); w.Byte(7); w.Byte(5); w.Bytes(Column.Collation); w.Byte(0);
            var ack = new TokenWriter();
            ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0, 0, 0x04 }); ack.BVarChar("Microsoft SQL Server"); ack.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
            w.Byte(0xAD); w.UShort(ack.Length); w.Bytes(ack.ToArray());
            w.Done(0, 0, 0xFD);
            return true;
        }

        // ---------------------------------------------------------------- RPC
        // the system procedures that an RPC names by number (MS-TDS ProcID)
        private static readonly string[] ProcIds = { "", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec",
            "sp_cursorunprepare", "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute", "sp_prepexec", "sp_prepexecrpc", "sp_unprepare" };
        private readonly Dictionary<int, string[]> prepared = new Dictionary<int, string[]>();
        private int lastHandle;

        private void Rpc(byte[] m, TokenWriter w)
        {
            var r = new TokenReader(m, HeadersLength(m));
            int nameLength = r.UShort();
            string name = nameLength == 0xFFFF ? ProcIds[Math.Min(r.UShort(), ProcIds.Length - 1)] : r.Chars(nameLength);
            r.UShort();
            var prms = new List<RpcParam>();
            while (!r.End && r.Peek != 0x80 && r.Peek != 0xFF && r.Peek != 0xFE)
            {
                var p = new RpcParam { Name = r.Chars(r.Byte()) };
                p.Output = (r.Byte() & 0x01) != 0;
                p.Value = r.Value(r.TypeInfo());
                prms.Add(p);
            }
            string proc = name.ToLowerInvariant();
            switch (proc)
            {
                case "sp_executesql":
                    Batch((string)prms[0].Value, Named(prms.Count > 1 ? prms[1] : null, prms.Skip(2)), w, true);
                    break;
                case "sp_prepare":
                case "sp_prepexec":
                    // a prepared statement: its handle comes back as the first (output) parameter
                    int handle = ++lastHandle;
                    prepared[handle] = new[] { (string)prms[1].Value, (string)prms[2].Value };
                    if (proc == "sp_prepexec")
                    {
                        Batch(prepared[handle][1], Named(prms[1], prms.Skip(3)), w, true);
                    }
                    else
                    {
                        // sp_prepare describes the statement's result set without rows, as FMTONLY does; its parameters are NULL.
                        // The description carries browse information with each column's base name: .NET's ODBC asks the driver
                        // for it (SQL_SOPT_SS_NOBROWSETABLE) to build its commands, FreeTDS does not pass that on, and FreeTDS
                        // keeps a base column name only where COLINFO spells it out.
                        fmtOnly = browse = baseNames = true;
                        Batch(prepared[handle][1], Regex.Matches(prepared[handle][0] ?? "", @"@\w+").Select(n => new RpcParam { Name = n.Value }).ToList(), w, true);
                        fmtOnly = browse = baseNames = false;
                    }
                    ProcEnd(w, p => p.ReturnValue(0, prms[0].Name, handle));
                    return;
                case "sp_execute":
                    string[] statement = prepared[Convert.ToInt32(prms[0].Value)];
                    Batch(statement[1], Named(new RpcParam { Value = statement[0] }, prms.Skip(1)), w, true);
                    break;
                case "sp_unprepare":
                    prepared.Remove(Convert.ToInt32(prms[0].Value));
                    break;
                case "sp_pkeys":
                case "sp_special_columns":
                    Catalog(proc, prms, w);
                    break;
                default:
                    // Every other name, the cursor procedures included, is called as a MariaDB
                    // stored procedure, so server-side cursors are not available and end in error
                    // 2812 unless MariaDB has a procedure of that name.
                    Procedure(name, prms, w);
                    return;
            }
            ProcEnd(w, null);
        }

        // RETURNSTATUS, the output parameters and DONEPROC that end an RPC
        private static void ProcEnd(TokenWriter w, Action<TokenWriter> outputs)
        {
            // The return status is always 0: a procedure's RETURN value is not carried back as SQL
            // Server carries it.
            w.Byte(0x79); w.Int(0);
            if (outputs != null) outputs(w);
            w.Done(0, 0, 0xFE);
        }

        // values without names take theirs from the declaration ("@P1 int,@P2 nvarchar(10)") in turn
        private static List<RpcParam> Named(RpcParam declaration, IEnumerable<RpcParam> values)
        {
            var names = Regex.Matches(declaration == null ? "" : Convert.ToString(declaration.Value), @"@\w+").Select(n => n.Value).ToList();
            var list = values.ToList();
            for (int i = 0; i < list.Count && i < names.Count; i++)
            {
                if (string.IsNullOrEmpty(list[i].Name)) list[i].Name = names[i];
            }
            return list;
        }

        // the catalog procedures behind ODBC's SQLPrimaryKeys and SQLSpecialColumns, answered from MariaDB's catalog
        private void Catalog(string name, List<RpcParam> prms, TokenWriter w)
        {
            // Both answers come from information_schema: TABLE_OWNER is always 'dbo',
            // TABLE_QUALIFIER is the MariaDB schema, and sp_special_columns reports only int,
            // bigint, datetime and timestamp with their own ODBC types, every other type as 12
            // (SQL_VARCHAR), with SCOPE fixed at 2.
            string sql = name == "sp_pkeys"
                ? "SELECT TABLE_SCHEMA AS TABLE_QUALIFIER, 'dbo' AS TABLE_OWNER, TABLE_NAME, COLUMN_NAME, ORDINAL_POSITION AS KEY_SEQ, CONSTRAINT_NAME AS PK_NAME " +
                  "FROM information_schema.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA=DATABASE() AND CONSTRAINT_NAME='PRIMARY' AND TABLE_NAME=@table_name ORDER BY ORDINAL_POSITION"
                // R: the columns that identify a row (the primary key); V: those updated whenever the row is (ON UPDATE)
                : "SELECT 2 AS SCOPE, COLUMN_NAME, CASE DATA_TYPE WHEN 'int' THEN 4 WHEN 'bigint' THEN -5 WHEN 'datetime' THEN 93 WHEN 'timestamp' THEN 93 ELSE 12 END AS DATA_TYPE, " +
                  "DATA_TYPE AS TYPE_NAME, COALESCE(NUMERIC_PRECISION, CHARACTER_MAXIMUM_LENGTH) AS `PRECISION`, COALESCE(CHARACTER_OCTET_LENGTH, NUMERIC_PRECISION) AS LENGTH, " +
                  "NUMERIC_SCALE AS SCALE, 1 AS PSEUDO_COLUMN FROM information_schema.COLUMNS WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME=@table_name " +
                  "AND (@col_type='R' AND COLUMN_KEY='PRI' OR @col_type='V' AND EXTRA LIKE '%on update%') ORDER BY ORDINAL_POSITION";
            Func<string, object> value = n => prms.Where(p => p.Name.Equals(n, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault();
            try
            {
                using (var cmd = new MySqlCommand(sql, db))
                {
                    cmd.Parameters.AddWithValue("@table_name", Convert.ToString(value("@table_name") ?? prms[0].Value).Trim('[', ']'));
                    cmd.Parameters.AddWithValue("@col_type", Convert.ToString(value("@col_type") ?? "R"));
                    using (var reader = cmd.ExecuteReader()) Results(reader, w, 0xFF);
                }
            }
            catch (MySqlException exc)
            {
                Error(exc, w, 0xFF);
            }
        }

        private void Procedure(string name, List<RpcParam> prms, TokenWriter w)
        {
            try
            {
                using (var cmd = new MySqlCommand(Translate(name), db))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    foreach (RpcParam p in prms)
                    {
                        var mp = cmd.Parameters.AddWithValue(p.Name.TrimStart('@'), p.Value ?? DBNull.Value);
                        if (p.Output) mp.Direction = p.Value == null ? ParameterDirection.Output : ParameterDirection.InputOutput;
                    }
                    using (var reader = cmd.ExecuteReader()) Results(reader, w, 0xFF);
                    ProcEnd(w, o =>
                    {
                        for (int i = 0; i < prms.Count; i++)
                        {
                            if (prms[i].Output) o.ReturnValue(i, prms[i].Name, cmd.Parameters[i].Value);
                        }
                    });
                }
            }
            catch (MySqlException exc)
            {
                Error(exc, w, 0xFE);
            }
        }

        // ---------------------------------------------------------------- batches
        private void Batch(string sql, List<RpcParam> prms, TokenWriter w, bool inProc)
        {
            byte doneToken = inProc ? (byte)0xFF : (byte)0xFD;
            List<string> statements = Split(sql);
            try
            {
                foreach (string statement in statements)
                {
                    Match set = Regex.Match(statement, @"^SET\s+(\w+)\s*(\w*)", RegexOptions.IgnoreCase);
                    if (set.Success && !statement.TrimStart().Substring(3).TrimStart().StartsWith("@"))
                    {
                        // T-SQL session options: FMTONLY and NO_BROWSETABLE change what is sent, the others are taken as set
                        bool on = set.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase);
                        if (set.Groups[1].Value.Equals("FMTONLY", StringComparison.OrdinalIgnoreCase)) fmtOnly = on;
                        if (set.Groups[1].Value.Equals("NO_BROWSETABLE", StringComparison.OrdinalIgnoreCase)) browse = on;
                        // Any other option only gets its DONE: SET NOCOUNT ON, for one, still
                        // leaves every later DONE carrying a row count, and SET TRANSACTION
                        // ISOLATION LEVEL changes nothing in MariaDB.
                        w.Done(0x01, 0, doneToken);
                        continue;
                    }
                    bool select = Regex.IsMatch(statement, @"^\s*SELECT\b", RegexOptions.IgnoreCase);
                    if (fmtOnly && !select)
                    {
                        w.Done(0x01, 0, doneToken);
                        continue;
                    }
                    using (var cmd = new MySqlCommand(Translate(statement), db))
                    {
                        if (prms != null)
                        {
                            foreach (RpcParam p in prms) cmd.Parameters.AddWithValue(p.Name, p.Value ?? DBNull.Value);
                        }
                        using (var reader = cmd.ExecuteReader()) Results(reader, w, doneToken);
                    }
                }
            }
            catch (MySqlException exc)
            {
                // The first MariaDB error ends the whole batch, whereas SQL Server goes on to the
                // next statement after statement-level errors such as 2627 or 515.
                Error(exc, w, doneToken);
            }
            if (!inProc) w.Done(0, 0, 0xFD);
        }

        // each result set: COLMETADATA, in browse mode TABNAME and COLINFO, ROWs and a DONE with the row count
        private void Results(MySqlDataReader reader, TokenWriter w, byte doneToken)
        {
            bool resultSet = false;
            do
            {
                if (reader.FieldCount == 0) continue;
                resultSet = true;
                var schema = reader.GetColumnSchema();
                var cols = schema.Select(Column.ForSchema).ToList();
                w.Byte(0x81); w.UShort(cols.Count);
                for (int i = 0; i < cols.Count; i++)
                {
                    DbColumn s = schema[i];
                    int flags = (s.AllowDBNull != false ? 0x01 : 0) | (s.IsAutoIncrement == true ? 0x10 : 0x08) | (browse && s.IsKey == true ? 0x4000 : 0);
                    w.Int(0); w.UShort(flags); cols[i].WriteTypeInfo(w); w.BVarChar(s.ColumnName);
                }
                if (browse) BrowseInfo(schema, w, baseNames);
                long rows = 0;
                // Under FMTONLY the SELECT has still been run by MariaDB and only its rows are
                // left unsent; SQL Server would return the description without running it.
                while (!fmtOnly && reader.Read())
                {
                    w.Byte(0xD1);
                    for (int i = 0; i < cols.Count; i++) cols[i].WriteValue(w, reader.IsDBNull(i) ? null : reader.GetValue(i));
                    rows++;
                }
                w.Done(0x11, rows, doneToken);
            } while (reader.NextResult());
            if (!resultSet) w.Done(0x11, reader.RecordsAffected, doneToken);
        }

        // TABNAME and COLINFO: the base table and column of each column and its key flag, for SqlCommandBuilder
        private static void BrowseInfo(System.Collections.ObjectModel.ReadOnlyCollection<DbColumn> schema, TokenWriter w, bool baseNames)
        {
            var tables = schema.Where(s => !string.IsNullOrEmpty(s.BaseTableName)).Select(s => s.BaseTableName).Distinct().ToList();
            var t = new TokenWriter();
            foreach (string table in tables) { t.Byte(1); t.UShort(table.Length); t.Chars(table); }
            w.Byte(0xA4); w.UShort(t.Length); w.Bytes(t.ToArray());
            var c = new TokenWriter();
            for (int i = 0; i < schema.Count; i++)
            {
                DbColumn s = schema[i];
                int table = tables.IndexOf(s.BaseTableName ?? "") + 1;
                bool renamed = table > 0 && (baseNames || s.BaseColumnName != s.ColumnName);
                c.Byte((byte)(i + 1)); c.Byte((byte)table);
                c.Byte((byte)((table == 0 ? 0x04 : 0) | (s.IsKey == true ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                if (renamed) c.BVarChar(s.BaseColumnName);
            }
            w.Byte(0xA5); w.UShort(c.Length); w.Bytes(c.ToArray());
        }

        // MariaDB's errors in SQL Server's words where the web part's users would know them
        private static void Error(MySqlException exc, TokenWriter w, byte doneToken)
        {
            int number = 50000;
            string text = exc.Message;
            Match name = Regex.Match(exc.Message, @"'(?:[^'.]*\.)?([^'.]*)'|PROCEDURE (?:\w+\.)?(\w+)");
            string n = name.Groups[1].Success ? name.Groups[1].Value : name.Groups[2].Value;
            // Only these seven MariaDB codes are mapped, with shorter texts than SQL Server's; any
            // other error keeps MariaDB's text under 50000, the number SQL Server gives RAISERROR
            // messages, and every error is sent with state 1 and severity 16.
            switch ((int)exc.ErrorCode)
            {
                case 1146: number = 208; text = "Invalid object name '" + n + "'."; break;
                case 1054: number = 207; text = "Invalid column name '" + n + "'."; break;
                case 1064: number = 102; text = "Incorrect syntax: " + exc.Message; break;
                case 1305: number = 2812; text = "Could not find stored procedure '" + n + "'."; break;
                case 1048: number = 515; text = "Cannot insert the value NULL into column '" + n + "'; column does not allow nulls."; break;
                case 1062: number = 2627; text = "Violation of PRIMARY KEY or UNIQUE KEY constraint: " + exc.Message; break;
                case 1366: case 1292: number = 245; text = "Conversion failed: " + exc.Message; break;
            }
            w.Message(0xAA, number, 1, 16, text);
            w.Done(0x02, 0, doneToken);
        }

        // ---------------------------------------------------------------- T-SQL to MariaDB
        // statements split at ';' outside quotes, and before the SET options that SqlClient appends without one
        public static List<string> Split(string sql)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            char quote = '\0';
            foreach (char ch in sql)
            {
                if (quote != '\0') { if (ch == quote) quote = '\0'; }
                else if (ch == '\'' || ch == '"') quote = ch;
                else if (ch == '[') quote = ']';
                else if (ch == ';') { parts.Add(current.ToString()); current.Clear(); continue; }
                current.Append(ch);
            }
            parts.Add(current.ToString());
            return parts.SelectMany(p => Regex.Split(p, @"\s+(?=SET\s+(?:FMTONLY|NO_BROWSETABLE)\s+O)", RegexOptions.IgnoreCase))
                .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        }

        // [name] becomes `name` outside string literals, and SELECT TOP n ... becomes SELECT ... LIMIT n
        public static string Translate(string sql)
        {
            var sb = new StringBuilder();
            char quote = '\0';
            foreach (char ch in sql)
            {
                if (quote == ']') { if (ch == ']') { quote = '\0'; sb.Append('`'); } else sb.Append(ch); continue; }
                if (quote != '\0') { if (ch == quote) quote = '\0'; }
                else if (ch == '\'' || ch == '"') quote = ch;
                else if (ch == '[') { quote = ']'; sb.Append('`'); continue; }
                sb.Append(ch);
            }
            string text = sb.ToString().Trim();
            // Nothing else is rewritten: functions, + on strings, SCOPE_IDENTITY() and other T-SQL
            // reach MariaDB as written; TOP is handled only right after the leading SELECT, so
            // "SELECT TOP (5) a FROM t" becomes "SELECT a FROM t LIMIT 5" while DISTINCT TOP, TOP
            // in a subquery or TOP n PERCENT stays as it is.
            Match top = Regex.Match(text, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+", RegexOptions.IgnoreCase);
            if (top.Success) text = "SELECT " + text.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            return text;
        }
    }

    public class RpcParam
    {
        public string Name;
        public bool Output;
        public object Value;
    }

    // a column's SQL Server type, chosen from MariaDB's, with its TYPE_INFO and value encodings
    public class Column
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        public byte Type;
        public int Size;
        public byte Precision;
        public byte Scale;
        public byte Fixed;

        // NOT NULL integers, bits, floats and datetimes are sent with their fixed-length types, as SQL Server does
        public static Column ForSchema(DbColumn s)
        {
            Column c = For(s.DataType, s.ColumnSize ?? 0, s.NumericPrecision ?? 18, s.NumericScale ?? 0);
            byte fixedType = c.Type == 0x26 ? (c.Size == 4 ? (byte)0x38 : (byte)0x7F) : c.Type == 0x68 ? (byte)0x32 : c.Type == 0x6D ? (byte)0x3E : c.Type == 0x6F ? (byte)0x3D : (byte)0;
            if (s.AllowDBNull == false && fixedType != 0) c.Fixed = fixedType;
            return c;
        }

        public static Column ForValue(object value)
        {
            decimal? d = value as decimal?;
            return For(value == null || value is DBNull ? typeof(string) : value.GetType(), 4000, 38, d.HasValue ? (d.Value.Scale) : 0);
        }

        private static Column For(Type t, int size, int precision, int scale)
        {
            if (t == typeof(bool)) return new Column { Type = 0x68, Size = 1 };
            if (t == typeof(int) || t == typeof(short) || t == typeof(sbyte) || t == typeof(byte) || t == typeof(ushort)) return new Column { Type = 0x26, Size = 4 };
            if (t == typeof(long) || t == typeof(uint) || t == typeof(ulong)) return new Column { Type = 0x26, Size = 8 };
            if (t == typeof(decimal)) return new Column { Type = 0x6A, Size = 17, Precision = (byte)Math.Min(38, Math.Max(1, precision)), Scale = (byte)scale };
            if (t == typeof(double) || t == typeof(float)) return new Column { Type = 0x6D, Size = 8 };
            // Dates and datetimes are all sent as datetime, never date or datetime2, so a date
            // column reaches the client as a DateTime at midnight and times are rounded to 1/300
            // second.
            if (t == typeof(DateTime) || t == typeof(DateOnly)) return new Column { Type = 0x6F, Size = 8 };
            if (t == typeof(TimeSpan) || t == typeof(TimeOnly)) return new Column { Type = 0x29, Scale = 7 };
            return new Column { Type = 0xE7, Size = size > 0 && size <= 4000 ? size * 2 : 0xFFFF };
        }

        public void WriteTypeInfo(TokenWriter w)
        {
            if (Fixed != 0) { w.Byte(Fixed); return; }
            w.Byte(Type);
            switch (Type)
            {
                case 0x6A: w.Byte((byte)Size); w.Byte(Precision); w.Byte(Scale); break;
                case 0x29: w.Byte(Scale); break;
                case 0xE7: w.UShort(Size); w.Bytes(Collation); break;
                default: w.Byte((byte)Size); break;
            }
        }

        public void WriteValue(TokenWriter w, object value)
        {
            if (value is DBNull) value = null;
            switch (Type)
            {
                case 0xE7:
                    if (Size == 0xFFFF)
                    {
                        if (value == null) { w.Long(-1); break; }
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                        w.Long(text.Length);
                        if (text.Length > 0) { w.Int(text.Length); w.Bytes(text); }
                        w.Int(0);
                    }
                    else if (value == null) w.UShort(0xFFFF);
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(value is DateTime dt ? dt.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        w.UShort(text.Length); w.Bytes(text);
                    }
                    break;
                case 0x29:
                    if (value == null) { w.Byte(0); break; }
                    long ticks = value is TimeOnly to ? to.Ticks : ((TimeSpan)value).Ticks;
                    w.Byte(5);
                    for (int i = 0; i < 5; i++) w.Byte((byte)(ticks >> (8 * i)));
                    break;
                default:
                    if (value == null) { w.Byte(0); break; }
                    if (Fixed == 0) w.Byte((byte)Size);
                    if (Type == 0x68) w.Byte((byte)(Convert.ToBoolean(value) ? 1 : 0));
                    else if (Type == 0x26 && Size == 4) w.Int(Convert.ToInt32(value));
                    else if (Type == 0x26) w.Long(Convert.ToInt64(value));
                    else if (Type == 0x6D) w.Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                    else if (Type == 0x6F)
                    {
                        DateTime d = value is DateOnly o ? o.ToDateTime(TimeOnly.MinValue) : (DateTime)value;
                        w.Int((d.Date - SqlEpoch).Days);
                        w.Int((int)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    }
                    else if (Type == 0x6A)
                    {
                        decimal m = Math.Round(Convert.ToDecimal(value), Scale);
                        decimal scaled = Math.Abs(m) * (decimal)Math.Pow(10, Scale);
                        int[] bits = decimal.GetBits(decimal.Truncate(scaled));
                        w.Byte((byte)(m < 0 ? 0 : 1)); w.Int(bits[0]); w.Int(bits[1]); w.Int(bits[2]); w.Int(0);
                    }
                    break;
            }
        }
    }

    public class TokenWriter
    {
        private readonly MemoryStream ms = new MemoryStream();
        public int Length { get { return (int)ms.Length; } }
        public byte[] ToArray() { return ms.ToArray(); }
        public void Byte(byte b) { ms.WriteByte(b); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }
        public void Chars(string s) { Bytes(Encoding.Unicode.GetBytes(s)); }
        public void BVarChar(string s) { Byte((byte)s.Length); Chars(s); }

        public void Done(int status, long count, byte token)
        {
            Byte(token); UShort(status); UShort(token == 0xFD ? 0xC1 : 0xE0); Long(count);
        }

        // RETURNVALUE of an output parameter
        public void ReturnValue(int ordinal, string name, object value)
        {
            // The type comes from the value, not from the parameter's declaration as on SQL
            // Server: a NULL output is sent as nvarchar(4000), a decimal with precision 38 and the
            // value's own scale.
            var col = Column.ForValue(value);
            Byte(0xAC); UShort(ordinal); BVarChar(name); Byte(0x01); Int(0); UShort(0x01);
            col.WriteTypeInfo(this); col.WriteValue(this, value);
        }

        public void EnvChange(byte type, string value, string old)
        {
            Byte(0xE3); UShort(3 + 2 * value.Length + 2 * old.Length); Byte(type); BVarChar(value); BVarChar(old);
        }

        // ERROR (0xAA) or INFO (0xAB)
        public void Message(byte token, int number, byte state, byte severity, string text)
        {
            var m = new TokenWriter();
            m.Int(number); m.Byte(state); m.Byte(severity); m.UShort(text.Length); m.Chars(text);
            m.BVarChar("BELLAREN"); m.BVarChar(""); m.Int(1);
            Byte(token); UShort(m.Length); Bytes(m.ToArray());
        }
    }

    // reads RPC parameters: TYPE_INFO and values of the types SqlClient and FreeTDS send
    public class TokenReader
    {
        private readonly byte[] m;
        private int pos;

        public TokenReader(byte[] m, int pos)
        {
            this.m = m;
            this.pos = pos;
        }

        public bool End { get { return pos >= m.Length; } }
        public byte Peek { get { return m[pos]; } }
        public byte Byte() { return m[pos++]; }
        public int UShort() { pos += 2; return BitConverter.ToUInt16(m, pos - 2); }
        public int Int() { pos += 4; return BitConverter.ToInt32(m, pos - 4); }
        public long Long() { pos += 8; return BitConverter.ToInt64(m, pos - 8); }
        public byte[] Take(int n) { var b = new byte[n]; Array.Copy(m, pos, b, 0, n); pos += n; return b; }
        public string Chars(int n) { return Encoding.Unicode.GetString(Take(n * 2)); }

        public int[] TypeInfo()
        {
            int type = Byte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: return new[] { type, Byte() };
                case 0x6A: case 0x6C: return new[] { type, Byte(), Byte(), Byte() };
                case 0x29: case 0x2A: case 0x2B: return new[] { type, 0, 0, Byte() };
                case 0x28: return new[] { type };
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: { int size = UShort(); Take(5); return new[] { type, size }; }
                case 0xA5: case 0xAD: return new[] { type, UShort() };
                case 0x63: case 0x23: { Int(); Take(5); return new[] { type, -1 }; }
                case 0x22: Int(); return new[] { type, -1 };
                case 0x30: return new[] { type, 1 };
                case 0x34: return new[] { type, 2 };
                case 0x38: return new[] { type, 4 };
                case 0x7F: return new[] { type, 8 };
                case 0x32: return new[] { type, 1 };
                case 0x3E: return new[] { type, 8 };
                case 0x3D: return new[] { type, 8 };
                // A parameter of any other type, such as xml or a table-valued parameter, ends in
                // this exception, which Run's general catch logs before closing the connection;
                // SQL Server would accept it.
                default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        public object Value(int[] ti)
        {
            int type = ti[0];
            bool fixedLen = type == 0x30 || type == 0x34 || type == 0x38 || type == 0x7F || type == 0x32 || type == 0x3E || type == 0x3D;
            if (type == 0xE7 || type == 0xEF || type == 0xA7 || type == 0xAF || type == 0xA5 || type == 0xAD)
            {
                byte[] data;
                if (ti[1] == 0xFFFF)
                {
                    if (Long() == -1) return null;
                    var all = new MemoryStream();
                    for (int n = Int(); n > 0; n = Int()) all.Write(Take(n), 0, n);
                    data = all.ToArray();
                }
                else
                {
                    int n = UShort();
                    if (n == 0xFFFF) return null;
                    data = Take(n);
                }
                if (type == 0xA5 || type == 0xAD) return data;
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
            }
            if (type == 0x63 || type == 0x23 || type == 0x22)
            {
                // text, ntext and image: a four-byte length, -1 for NULL
                int n = Int();
                if (n == -1) return null;
                byte[] data = Take(n);
                return type == 0x22 ? data : type == 0x63 ? Encoding.Unicode.GetString(data) : (object)Encoding.Latin1.GetString(data);
            }
            int len = fixedLen ? ti[1] : Byte();
            if (len == 0) return null;
            switch (type)
            {
                case 0x68: case 0x32: return Byte() != 0;
                case 0x26: case 0x30: case 0x34: case 0x38: case 0x7F:
                    return len == 1 ? Byte() : len == 2 ? (short)UShort() : len == 4 ? Int() : (object)Long();
                case 0x6D: case 0x3E: return len == 4 ? (double)BitConverter.ToSingle(Take(4), 0) : BitConverter.ToDouble(Take(8), 0);
                case 0x6E:
                    if (len == 4) return Int() / 10000m;
                    { long hi = Int(); long lo = (uint)Int(); return ((hi << 32) | lo) / 10000m; }
                case 0x6F: case 0x3D:
                    if (len == 4) { int days = UShort(); int minutes = UShort(); return new DateTime(1900, 1, 1).AddDays(days).AddMinutes(minutes); }
                    { int days = Int(); long t = (uint)Int(); return new DateTime(1900, 1, 1).AddDays(days).AddTicks(t * TimeSpan.TicksPerSecond / 300); }
                case 0x6A: case 0x6C:
                    {
                        bool positive = Byte() == 1;
                        byte[] mag = Take(len - 1);
                        var value = new System.Numerics.BigInteger(mag.Concat(new byte[] { 0 }).ToArray());
                        decimal d = (decimal)value / (decimal)Math.Pow(10, ti[3]);
                        return positive ? d : -d;
                    }
                case 0x29: return new TimeSpan(Scaled(Take(len), ti[3]));
                case 0x28: return new DateTime(1, 1, 1).AddDays(Bytes3(Take(3), 0));
                case 0x2A:
                    {
                        byte[] b = Take(len);
                        var time = new byte[len - 3];
                        Array.Copy(b, time, len - 3);
                        return new DateTime(1, 1, 1).AddDays(Bytes3(b, len - 3)).AddTicks(Scaled(time, ti[3]));
                    }
                case 0x24: return new Guid(Take(16));
                // datetimeoffset (0x2B) and any other type without a case here has its bytes
                // skipped and reaches MariaDB as NULL, where SQL Server keeps the value.
                default: Take(len); return null;
            }
        }

        private static int Bytes3(byte[] b, int at) { return b[at] | (b[at + 1] << 8) | (b[at + 2] << 16); }

        private static long Scaled(byte[] b, int scale)
        {
            long v = 0;
            for (int i = b.Length - 1; i >= 0; i--) v = (v << 8) | b[i];
            for (int s = scale; s < 7; s++) v *= 10;
            return v;
        }
    }
}
