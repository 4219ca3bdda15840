/*
 * SQL Server stand-in: no SQL Server runs here. It listens on 127.0.0.1, speaks TDS without
 * encryption (Encrypt=False) and keeps in memory the databases and, per database, whether
 * Hangfire's schema was created and the rows of [HangFire].[Server]. It runs only the statements
 * that the library and Hangfire's server table use, recognised by their text, and answers every
 * other statement with no rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace SqlServer
{
    public class TdsServer
    {
        private class Database
        {
            public bool Schema;
            public Dictionary<string, (string Data, DateTime LastHeartbeat)> Servers = new Dictionary<string, (string, DateTime)>();
        }

        private readonly Dictionary<string, Database> databases = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase) { ["master"] = new Database() };
        private readonly TcpListener listener;

        /// <summary>
        /// The port it listens on.
        /// </summary>
        public int Port { get; }

        /// <summary>
        /// Starts listening on 127.0.0.1 at the given port, 0 for any free one.
        /// </summary>
        public TdsServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]));
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}");
            Task.Delay(-1).Wait();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                _ = ServeAsync(await listener.AcceptTcpClientAsync());
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var database = "master";
                try
                {
                    while (true)
                    {
                        var (type, data) = await ReadMessageAsync(stream);
                        var answer = new MemoryStream();
                        var w = new BinaryWriter(answer);
                        if (type == 0x12)
                        {
                            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
                            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            var name = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
                            database = name.Length > 0 ? name : "master";
                            bool exists;
                            lock (databases)
                            {
                                exists = databases.ContainsKey(database);
                            }
                            if (!exists)
                            {
                                var message = $"Cannot open database \"{database}\" requested by the login. The login failed.";
                                Token(w, 0xAA, BitConverter.GetBytes(4060), new byte[] { 1, 11 }, BitConverter.GetBytes((ushort)message.Length), Encoding.Unicode.GetBytes(message), Text("SqlServer"), new byte[] { 0 }, BitConverter.GetBytes(1));
                                Done(w, 0xFD, 0x02, 0);
                                await WriteMessageAsync(stream, answer.ToArray());
                                return;
                            }
                            Token(w, 0xE3, new byte[] { 1 }, Text(database), new byte[] { 0 });
                            Token(w, 0xE3, new byte[] { 7, 5, 9, 4, 0xD0, 0, 0x34, 0 });
                            Token(w, 0xE3, new byte[] { 4 }, Text("8000"), new byte[] { 0 });
                            Token(w, 0xAD, new byte[] { 1, 0x74, 0, 0, 4 }, Text("SqlServer"), new byte[] { 16, 0, 0, 0 });
                            Done(w, 0xFD, 0, 0);
                        }
                        else if (type == 0x01)
                        {
                            var headers = BitConverter.ToInt32(data, 0);
                            // A whole batch is matched as one statement, so only the first
                            // matching branch in Run takes effect, whereas SQL Server would run
                            // each statement in the batch.
                            Run(w, 0xFD, database, Encoding.Unicode.GetString(data, headers, data.Length - headers), new Dictionary<string, object?>());
                        }
                        else if (type == 0x03)
                        {
                            var (statement, parameters) = ReadRpc(data);
                            Run(w, 0xFE, database, statement, parameters);
                        }
                        else
                        {
                            // An attention is acknowledged, anything else gets an empty answer.
                            Done(w, 0xFD, (ushort)(type == 0x06 ? 0x20 : 0), 0);
                        }
                        await WriteMessageAsync(stream, answer.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Runs one statement: its result set, if any, then a DONE (batch) or DONEPROC (RPC).
        /// </summary>
        private void Run(BinaryWriter w, byte done, string database, string sql, Dictionary<string, object?> parameters)
        {
            List<string>? rows = null;
            long count = -1;
            lock (databases)
            {
                var db = databases[database];
                var now = DateTime.UtcNow;
                if (Has(sql, "CREATE TABLE [HangFire].[Server]"))
                {
                    db.Schema = true;
                }
                else if (Has(sql, "CREATE DATABASE"))
                {
                    databases.TryAdd((string)parameters["@DatabaseName"]!, new Database());
                }
                else if (Has(sql, "merge [HangFire].Server"))
                {
                    db.Servers[(string)parameters["@id"]!] = ((string)parameters["@data"]!, now);
                    count = 1;
                }
                else if (Has(sql, "set LastHeartbeat = sysutcdatetime()"))
                {
                    var id = (string)parameters["@id"]!;
                    count = db.Servers.ContainsKey(id) ? 1 : 0;
                    if (count == 1)
                    {
                        db.Servers[id] = (db.Servers[id].Data, now);
                    }
                }
                else if (Has(sql, "@timeoutMsNeg"))
                {
                    var oldest = now.AddMilliseconds(Convert.ToDouble(parameters["@timeoutMsNeg"]));
                    var timedOut = db.Servers.Where(server => server.Value.LastHeartbeat < oldest).Select(server => server.Key).ToList();
                    timedOut.ForEach(id => db.Servers.Remove(id));
                    count = timedOut.Count;
                }
                else if (Has(sql, "delete S from [HangFire].Server S"))
                {
                    count = db.Servers.Remove((string)parameters["@id"]!) ? 1 : 0;
                }
                else if (Has(sql, "DATEDIFF(MINUTE, [LastHeartbeat], GETUTCDATE()) <= 1") && db.Schema)
                {
                    // DATEDIFF counts the minute boundaries crossed.
                    var minute = TimeSpan.TicksPerMinute;
                    // Without the CREATE TABLE branch having run for this database, the query
                    // falls through and returns no rows and no error, unlike SQL Server, which
                    // fails on a table that does not exist.
                    rows = db.Servers.Values.Where(server => now.Ticks / minute - server.LastHeartbeat.Ticks / minute <= 1).Select(server => server.Data).ToList();
                    count = rows.Count;
                }
            }
            if (rows != null)
            {
                // One nvarchar(max) column named Data.
                w.Write(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 1, 0, 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
                w.Write(Text("Data"));
                foreach (var row in rows)
                {
                    var value = Encoding.Unicode.GetBytes(row);
                    w.Write((byte)0xD1);
                    w.Write((long)value.Length);
                    w.Write(value.Length);
                    w.Write(value);
                    w.Write(0);
                }
            }
            Done(w, done, (ushort)(count < 0 ? 0 : 0x10), Math.Max(count, 0));
        }

        private static bool Has(string sql, string text)
        {
            return sql.Contains(text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads an RPC: sp_executesql gives its @stmt and named values, a procedure called by
        /// name gives its name. Only nvarchar, integer and float values are read.
        /// </summary>
        private static (string, Dictionary<string, object?>) ReadRpc(byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            r.BaseStream.Position = r.ReadInt32();
            var nameLength = r.ReadUInt16();
            var statement = nameLength == 0xFFFF ? "" : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadBytes(nameLength == 0xFFFF ? 4 : 2);
            var parameters = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < data.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                var type = r.ReadByte();
                object? value;
                if (type == 0xE7)
                {
                    var maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    var bytes = new MemoryStream();
                    if (maxLength != 0xFFFF)
                    {
                        var length = r.ReadUInt16();
                        bytes.Write(r.ReadBytes(length == 0xFFFF ? 0 : length));
                    }
                    else if (r.ReadInt64() != -1)
                    {
                        for (var chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
                        {
                            bytes.Write(r.ReadBytes(chunk));
                        }
                    }
                    value = Encoding.Unicode.GetString(bytes.ToArray());
                }
                else if (type == 0x26 || type == 0x6D)
                {
                    r.ReadByte();
                    var bytes = r.ReadBytes(r.ReadByte()).Concat(new byte[8]).ToArray();
                    value = type == 0x26 ? BitConverter.ToInt64(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                }
                else
                {
                    break;
                }
                if (statement.Length == 0)
                {
                    statement = (string)value!;
                }
                parameters[name] = value;
            }
            return (statement, parameters);
        }

        private static byte[] Text(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        private static void Token(BinaryWriter w, byte token, params byte[][] parts)
        {
            w.Write(token);
            w.Write((ushort)parts.Sum(part => part.Length));
            foreach (var part in parts)
            {
                w.Write(part);
            }
        }

        private static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static async Task<(byte, byte[])> ReadMessageAsync(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                await stream.ReadExactlyAsync(body);
                message.Write(body);
            }
            while ((header[1] & 1) == 0);
            return (header[0], message.ToArray());
        }

        private static async Task WriteMessageAsync(Stream stream, byte[] message)
        {
            for (var offset = 0; offset == 0 || offset < message.Length; offset += 7992)
            {
                var length = Math.Min(7992, message.Length - offset);
                var last = offset + length == message.Length;
                await stream.WriteAsync(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                await stream.WriteAsync(message.AsMemory(offset, length));
            }
        }
    }
}
