// A stand-in for SQL Server, for tests and the example only: it speaks the part of TDS 7.4 that
// System.Data.SqlClient and Entity Framework 6 use, on 127.0.0.1, and hands every statement to
// SQLite through TSql, so each answer is computed from what was stored in its database file.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Answers SqlClient over TDS 7.4 with results that SQLite computes from the stored file.
    /// Unlike SQL Server, it offers no encryption in its prelogin reply, serves only its own
    /// database and master, and reports errors by its own rules.
    /// </summary>
    public class StandInServer
    {
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly byte[] Version = { 15, 0, 0x07, 0xD0 };
        readonly TcpListener listener;
        readonly string database, sqliteFile;

        public StandInServer(int port, string database, string sqliteFile)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.database = database;
            this.sqliteFile = sqliteFile;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => listener.Stop();

        /// <summary>
        /// One client connection: its own SQLite connection, so its transactions stay apart.
        /// </summary>
        void Serve(TcpClient client)
        {
            using var _ = client;
            using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = sqliteFile, Pooling = false }.ToString());
            db.Open();
            TSql.Prepare(db, database);
            var stream = client.GetStream();
            try
            {
                while (true)
                {
                    var (type, message) = ReadMessage(stream);
                    var reply = new BinaryWriter(new MemoryStream());
                    bool loggedIn = true;
                    switch (type)
                    {
                        case 0x12: PreLogin(reply); break;
                        case 0x10: loggedIn = Login(reply, message); break;
                        case 0x01: Answer(reply, db, Encoding.Unicode.GetString(message[BitConverter.ToInt32(message)..]), new Dictionary<string, object>(), false); break;
                        case 0x03: Rpc(reply, db, message); break;
                        case 0x0E: Transaction(reply, db, message); break;
                        case 0x06: Done(reply, 0xFD, 0x20, 0, 0); break;
                    }
                    Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
                    if (!loggedIn) return;
                }
            }
            catch (IOException)
            {
            }
        }

        static (byte Type, byte[] Data) ReadMessage(Stream stream)
        {
            var data = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var packet = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(packet);
                data.Write(packet);
            }
            while ((header[1] & 1) == 0);
            return (header[0], data.ToArray());
        }

        static void Send(Stream stream, byte[] message)
        {
            for (int at = 0, id = 1; ; id++)
            {
                int n = Math.Min(PacketSize - 8, message.Length - at);
                bool last = at + n == message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                stream.Write(message, at, n);
                at += n;
                if (last) return;
            }
        }

        static void PreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off).
            byte[][] options = { Version.Concat(new byte[2]).ToArray(), new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
                offset += options[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (var option in options) w.Write(option);
        }

        bool Login(BinaryWriter w, byte[] login)
        {
            // Only the requested database is checked here, and an empty name means master. Unlike
            // SQL Server, any user name and password are accepted.
            string requested = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), 2 * BitConverter.ToUInt16(login, 70));
            string current = requested.Length > 0 ? requested : "master";
            if (!current.Equals(database, StringComparison.OrdinalIgnoreCase) && !current.Equals("master", StringComparison.OrdinalIgnoreCase))
            {
                Error(w, 4060, 11, $"Cannot open database \"{requested}\" requested by the login. The login failed.");
                Done(w, 0xFD, 0x02, 0, 0);
                return false;
            }
            EnvChange(w, 1, Chars(current), Chars("master"));
            EnvChange(w, 7, Bytes(Collation), Bytes(new byte[0]));
            EnvChange(w, 4, Chars(PacketSize.ToString()), Chars(PacketSize.ToString()));
            Token(w, 0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0, 0, 4 });
                t.Write(Chars("SqlServerStandIn"));
                t.Write(Version);
            });
            Done(w, 0xFD, 0, 0, 0);
            return true;
        }

        /// <summary>
        /// sp_executesql: the statement, its declarations, then the named parameters.
        /// </summary>
        static void Rpc(BinaryWriter w, SqliteConnection db, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = BitConverter.ToInt32(message) + 6;
            var values = new List<(string Name, object Value)>();
            while (r.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();
                values.Add((name, ReadValue(r)));
            }
            // Every RPC request is run as sp_executesql, whatever procedure it names. The first
            // value is the statement, the second (its declarations) is skipped, and the rest
            // become named parameters.
            Answer(w, db, (string)values[0].Value, values.Skip(2).ToDictionary(v => v.Name, v => v.Value), true);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7)
            {
                ushort max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    ushort length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue) return null;
                var text = new MemoryStream();
                for (int chunk; (chunk = r.ReadInt32()) > 0;) text.Write(r.ReadBytes(chunk));
                return Encoding.Unicode.GetString(text.ToArray());
            }
            // INTN, BITN and DATETIMN carry a maximum length, DATETIME2N a scale; then the value's length.
            byte scale = r.ReadByte();
            int n = r.ReadByte();
            if (n == 0) return null;
            byte[] v = r.ReadBytes(n);
            if (type == 0x2A)
            {
                long time = 0;
                for (int i = n - 4; i >= 0; i--) time = time << 8 | v[i];
                int days = v[n - 3] | v[n - 2] << 8 | v[n - 1] << 16;
                return DateTime.MinValue.AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - scale));
            }
            if (type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddTicks(BitConverter.ToUInt32(v, 4) * 100000L / 3);
            return n == 1 ? v[0] : n == 4 ? BitConverter.ToInt32(v) : BitConverter.ToInt64(v);
        }

        static void Transaction(BinaryWriter w, SqliteConnection db, byte[] message)
        {
            // The request type follows ALL_HEADERS, whose transaction descriptor is at 10.
            ushort request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message));
            using var command = db.CreateCommand();
            command.CommandText = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK";
            command.ExecuteNonQuery();
            if (request == 5) EnvChange(w, 8, Bytes(BitConverter.GetBytes(DateTime.Now.Ticks)), new byte[] { 0 });
            else EnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[] { 0 }, Bytes(message[10..18]));
            Done(w, 0xFD, 0, 0, 0);
        }

        /// <summary>
        /// Runs a batch and writes its result sets; an error ends it with an ERROR token.
        /// </summary>
        static void Answer(BinaryWriter w, SqliteConnection db, string sql, Dictionary<string, object> args, bool rpc)
        {
            byte done = (byte)(rpc ? 0xFF : 0xFD), last = (byte)(rpc ? 0xFE : 0xFD);
            try
            {
                TSql.Run(db, sql, args, reader => Results(w, reader, done));
                Done(w, last, 0, 0, 0);
            }
            catch (Exception e)
            {
                // A missing table is reported as error 208, as in SQL Server. Every other failure
                // gets number 50000 with SQLite's message, instead of SQL Server's own number and
                // text.
                Error(w, e.Message.Contains("no such table") ? 208 : 50000, 16, e.Message);
                Done(w, last, 0x02, 0, 0);
            }
        }

        static void Results(BinaryWriter w, SqliteDataReader reader, byte done)
        {
            do
            {
                if (reader.FieldCount == 0) continue;
                // The wire type comes from the declared type; undeclared integers are int.
                var types = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToLowerInvariant())
                    .Select(t => t.Contains("bigint") ? 'b' : t.Contains("int") ? 'i' : t.Contains("date") ? 'd' : 's').ToArray();
                // Each column is described only as int, bigint, datetime or nvarchar(max). A
                // column declared as bit, decimal or float, for instance, therefore arrives as
                // text, where SQL Server would send its own type.
                w.Write((byte)0x81);
                w.Write((ushort)types.Length);
                for (int i = 0; i < types.Length; i++)
                {
                    w.Write(0);
                    w.Write((ushort)1);
                    if (types[i] == 's')
                    {
                        w.Write((byte)0xE7);
                        w.Write((ushort)0xFFFF);
                        w.Write(Collation);
                    }
                    else
                    {
                        w.Write(new byte[] { (byte)(types[i] == 'd' ? 0x6F : 0x26), (byte)(types[i] == 'i' ? 4 : 8) });
                    }
                    w.Write(Chars(reader.GetName(i)));
                }
                long rows = 0;
                for (; reader.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < types.Length; i++) Value(w, types[i], reader, i);
                }
                Done(w, done, 0x11, 0xC1, rows);
            }
            while (reader.NextResult());
            if (reader.RecordsAffected >= 0) Done(w, done, 0x11, 0, reader.RecordsAffected);
        }

        static void Value(BinaryWriter w, char type, SqliteDataReader reader, int i)
        {
            bool isNull = reader.IsDBNull(i);
            if (type == 's')
            {
                byte[] text = isNull ? null : Encoding.Unicode.GetBytes(reader.GetString(i));
                w.Write(isNull ? ulong.MaxValue : (ulong)text.Length);
                if (isNull) return;
                if (text.Length > 0)
                {
                    w.Write(text.Length);
                    w.Write(text);
                }
                w.Write(0);
            }
            else if (isNull)
            {
                w.Write((byte)0);
            }
            else if (type == 'd')
            {
                DateTime when = DateTime.Parse(reader.GetString(i), CultureInfo.InvariantCulture);
                w.Write((byte)8);
                w.Write((when.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(when.TimeOfDay.Ticks * 3 / 100000.0));
            }
            else
            {
                w.Write((byte)(type == 'i' ? 4 : 8));
                if (type == 'i') w.Write((int)reader.GetInt64(i));
                else w.Write(reader.GetInt64(i));
            }
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        static void Error(BinaryWriter w, int number, byte severity, string message) => Token(w, 0xAA, t =>
        {
            t.Write(number);
            t.Write((byte)1);
            t.Write(severity);
            t.Write((ushort)message.Length);
            t.Write(Encoding.Unicode.GetBytes(message));
            t.Write(Chars("SqlServerStandIn"));
            t.Write(Chars(""));
            t.Write(1);
        });

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue) => Token(w, 0xE3, t =>
        {
            t.Write(type);
            t.Write(newValue);
            t.Write(oldValue);
        });

        /// <summary>
        /// A token with a USHORT length before its body.
        /// </summary>
        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        static byte[] Chars(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

        static byte[] Bytes(byte[] data) => new[] { (byte)data.Length }.Concat(data).ToArray();
    }
}
