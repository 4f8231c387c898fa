// Stand-in for SQL Server, which cannot be had on these machines. It is a plain TDS listener on
// 127.0.0.1 that Mono's SqlClient (under EF6 and DataWrapper) talks to unchanged, and it runs every
// statement it receives on SQLite, one file per database in the data folder. It understands only
// what this program sends: PRELOGIN without TLS, LOGIN7, SQL batches, RPC (sp_executesql and stored
// procedures), transaction requests. SqlRewriter turns the T-SQL into SQLite's dialect.
//
// Usage: SqlServer <port> <data folder> [--create <database>]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
    public static string DataFolder = "";

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: SqlServer <port> <data folder> [--create <database>]");
            return 2;
        }
        int port = int.Parse(args[0]);
        DataFolder = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(DataFolder);
        for (int i = 2; i + 1 < args.Length; i++)
        {
            // As an administrator would: the empty database exists before the program logs in to it.
            if (args[i] == "--create" && !Database.Exists(args[i + 1]))
                Database.Create(args[i + 1]);
        }

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {DataFolder}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            var session = new Session(client);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }
}

/// <summary>The database files: one SQLite file per database, named after it.</summary>
public static class Database
{
    public static string FileOf(string name) => Path.Combine(Program.DataFolder, name + ".db");

    public static bool Exists(string name) =>
        name.Equals("master", StringComparison.OrdinalIgnoreCase) || File.Exists(FileOf(name));

    public static void Create(string name)
    {
        if (Exists(name)) throw new SqlError($"Database '{name}' already exists. Choose a different database name.", 1801);
        File.WriteAllBytes(FileOf(name), Array.Empty<byte>());
    }

    public static void Drop(string name)
    {
        // Sessions still open on the database are not checked before its files are deleted, unlike
        // SQL Server, which refuses to drop a database that is in use (error 3702).
        if (!Exists(name)) throw new SqlError($"Cannot drop the database '{name}', because it does not exist.", 3701);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
            File.Delete(FileOf(name) + suffix);
    }
}

/// <summary>An error that goes back to the client as a TDS ERROR token.</summary>
public class SqlError : Exception
{
    public int Number { get; }
    public SqlError(string message, int number = 50000) : base(message) { Number = number; }
}

/// <summary>One client connection: reads TDS messages and answers each.</summary>
public class Session
{
    private const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;

    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private int packetSize = 4096;
    private string loginDatabase = "master";
    private Executor executor;
    private long transactionId;

    public Session(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (sid, type, status, body) = ReadMessage();
                if (body == null) break;
                if (Executor.Trace) Console.WriteLine($"message {type} status {status} session {sid} from {client.Client.RemoteEndPoint}");
                var reply = new TdsWriter();
                // A pooled connection comes back with the reset flag: it starts over as a new login,
                // keeping its transaction where the flag says so.
                if ((status & 0x18) != 0 && executor != null)
                {
                    executor.Reset(loginDatabase, (status & 0x10) != 0);
                    reply.EnvChangeBytes(18, Array.Empty<byte>(), Array.Empty<byte>());
                }
                switch (type)
                {
                    case PreLogin: AnswerPreLogin(body, reply); break;
                    case Login7:
                        if (!AnswerLogin(body, reply)) { Send(sid, reply); return; }
                        break;
                    case Batch: AnswerBatch(body, reply); break;
                    case Rpc: AnswerRpc(body, reply); break;
                    case TransactionManager: AnswerTransaction(body, reply); break;
                    case Attention: reply.Done(0x0020, 0); break;
                    default: reply.Error(new SqlError($"TDS message type {type} is not supported")); reply.Done(0x0002, 0); break;
                }
                Send(sid, reply);
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            executor?.Dispose();
            client.Close();
        }
    }

    // With MARS, every TDS packet after PRELOGIN travels in an SMP packet of one session.
    private const byte Smp = 0x53, SmpSyn = 0x01, SmpAck = 0x02, SmpData = 0x08;
    private readonly Dictionary<ushort, (MemoryStream body, byte status)> partial = new Dictionary<ushort, (MemoryStream, byte)>();
    private readonly Dictionary<ushort, uint> received = new Dictionary<ushort, uint>();
    private readonly Dictionary<ushort, uint> sent = new Dictionary<ushort, uint>();

    private (ushort, byte, byte, byte[]) ReadMessage()
    {
        while (true)
        {
            var header = ReadExactly(8);
            if (header == null) return (0, 0, 0, null);
            ushort sid = 0;
            if (header[0] == Smp)
            {
                var rest = ReadExactly(8);
                if (rest == null) return (0, 0, 0, null);
                byte flags = header[1];
                sid = BitConverter.ToUInt16(header, 2);
                var payload = ReadExactly(BitConverter.ToInt32(header, 4) - 16);
                if (payload == null) return (0, 0, 0, null);
                if ((flags & SmpSyn) != 0)
                {
                    received[sid] = sent[sid] = 0;
                    SendSmp(sid, SmpAck, Array.Empty<byte>());
                }
                if ((flags & SmpData) == 0) continue;
                // Keep the client's window for this session open well ahead of what it sent.
                if (++received[sid] % 500 == 0) SendSmp(sid, SmpAck, Array.Empty<byte>());
                header = payload[..8];
                payload = payload[8..];
                Append(sid, header, payload);
            }
            else
            {
                var data = ReadExactly(((header[2] << 8) | header[3]) - 8);
                if (data == null) return (0, 0, 0, null);
                Append(sid, header, data);
            }
            if ((header[1] & 0x01) != 0)
            {
                var (body, status) = partial[sid];
                partial.Remove(sid);
                return (sid, header[0], status, body.ToArray());
            }
        }
    }

    private void Append(ushort sid, byte[] header, byte[] data)
    {
        if (!partial.TryGetValue(sid, out var message))
            partial[sid] = message = (new MemoryStream(), header[1]);
        message.body.Write(data);
    }

    private byte[] ReadExactly(int count)
    {
        var buffer = new byte[count];
        int read = 0;
        while (read < count)
        {
            int n = stream.Read(buffer, read, count - read);
            if (n == 0) return null;
            read += n;
        }
        return buffer;
    }

    private void Send(ushort sid, TdsWriter reply)
    {
        var data = reply.ToArray();
        int max = packetSize - 8, offset = 0;
        byte id = 1;
        do
        {
            int chunk = Math.Min(max, data.Length - offset);
            bool last = offset + chunk >= data.Length;
            var packet = new byte[chunk + 8];
            packet[0] = Reply;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((chunk + 8) >> 8);
            packet[3] = (byte)((chunk + 8) & 0xFF);
            packet[6] = id++;
            Buffer.BlockCopy(data, offset, packet, 8, chunk);
            if (received.ContainsKey(sid)) SendSmp(sid, SmpData, packet);
            else stream.Write(packet);
            offset += chunk;
        } while (offset < data.Length);
    }

    private void SendSmp(ushort sid, byte flags, byte[] payload)
    {
        var header = new byte[16];
        header[0] = Smp;
        header[1] = flags;
        BitConverter.GetBytes(sid).CopyTo(header, 2);
        BitConverter.GetBytes(16 + payload.Length).CopyTo(header, 4);
        BitConverter.GetBytes(flags == SmpData ? ++sent[sid] : sent[sid]).CopyTo(header, 8);
        BitConverter.GetBytes(received[sid] + 1000).CopyTo(header, 12);
        stream.Write(header);
        stream.Write(payload);
    }

    private static void AnswerPreLogin(byte[] body, TdsWriter reply)
    {
        // MARS as the client asks for it.
        byte mars = 0;
        for (int i = 0; body[i] != 0xFF; i += 5)
            if (body[i] == 4) mars = body[(body[i + 1] << 8) | body[i + 2]];
        // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS; then the terminator.
        byte[][] values = { new byte[] { 13, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { mars } };
        int offset = values.Length * 5 + 1;
        for (int i = 0; i < values.Length; i++)
        {
            reply.Byte((byte)i);
            reply.UInt16BE((ushort)offset);
            reply.UInt16BE((ushort)values[i].Length);
            offset += values[i].Length;
        }
        reply.Byte(0xFF);
        foreach (var v in values) reply.Bytes(v);
    }

    private bool AnswerLogin(byte[] body, TdsWriter reply)
    {
        int requested = BitConverter.ToInt32(body, 8);
        int dbOffset = BitConverter.ToUInt16(body, 68), dbLength = BitConverter.ToUInt16(body, 70);
        string database = dbLength > 0 ? Encoding.Unicode.GetString(body, dbOffset, dbLength * 2) : "master";
        if (!Database.Exists(database))
        {
            // As on SQL Server: a login to a database that does not exist fails.
            reply.Error(new SqlError($"Cannot open database \"{database}\" requested by the login. The login failed.", 4060));
            reply.Error(new SqlError("Login failed for user.", 18456));
            reply.Done(0x0002, 0);
            return false;
        }
        // Only the packet size and the database are read from LOGIN7, so any user name and
        // password are accepted, unlike SQL Server, which rejects a login whose credentials it
        // does not know.
        loginDatabase = database;
        executor = new Executor(database);
        reply.EnvChange(1, database, "master");
        reply.EnvChangeBytes(7, TdsWriter.Collation, Array.Empty<byte>());
        reply.EnvChange(2, "us_english", "");
        // LOGINACK: SQL interface, TDS 7.4, server name and version 13.0.
        var ack = new TdsWriter();
        ack.Byte(1);
        ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        ack.BVarChar("Microsoft SQL Server");
        ack.Bytes(new byte[] { 13, 0, 0x0F, 0xA0 });
        reply.Byte(0xAD);
        reply.UInt16((ushort)ack.Length);
        reply.Bytes(ack.ToArray());
        packetSize = Math.Max(512, Math.Min(32767, requested == 0 ? 4096 : requested));
        reply.EnvChange(4, packetSize.ToString(), "4096");
        reply.Done(0, 0);
        return true;
    }

    private static int SkipAllHeaders(byte[] body) => BitConverter.ToInt32(body, 0);

    private void AnswerBatch(byte[] body, TdsWriter reply)
    {
        int start = SkipAllHeaders(body);
        string sql = Encoding.Unicode.GetString(body, start, body.Length - start);
        executor.Run(sql, new Dictionary<string, object>(), reply, false);
    }

    private void AnswerRpc(byte[] body, TdsWriter reply)
    {
        var reader = new TdsReader(body, SkipAllHeaders(body));
        int nameLength = reader.UInt16();
        // Of the well-known procedure ids only 10 is recognized; the others, such as those of
        // sp_prepare and sp_execute, which SQL Server runs, become "unknown procedure" here.
        string procedure = nameLength == 0xFFFF
            ? (reader.UInt16() == 10 ? "sp_executesql" : "unknown procedure")
            : reader.Chars(nameLength);
        reader.UInt16(); // option flags
        var parameters = new List<(string name, object value)>();
        while (!reader.AtEnd)
        {
            string name = reader.Chars(reader.Byte());
            reader.Byte(); // status flags
            parameters.Add((name, reader.TypedValue()));
        }

        if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            string statement = (string)parameters[0].value;
            var named = new Dictionary<string, object>();
            foreach (var p in parameters.Skip(2)) named[p.name.TrimStart('@')] = p.value;
            executor.Run(statement, named, reply, true);
        }
        else
        {
            var named = new Dictionary<string, object>();
            foreach (var p in parameters) named[p.name.TrimStart('@')] = p.value;
            executor.RunProcedure(procedure, named, reply);
        }
        // The RETURNSTATUS token always carries 0, where SQL Server sends the value the procedure
        // returned.
        reply.Byte(0x79);
        reply.Int32(0);
        reply.DoneToken(0xFE, 0, 0);
    }

    private void AnswerTransaction(byte[] body, TdsWriter reply)
    {
        int start = SkipAllHeaders(body);
        int request = BitConverter.ToUInt16(body, start);
        try
        {
            // Only begin, commit and rollback are handled; save-point and distributed-transaction
            // requests, which SQL Server accepts, end in an error here.
            switch (request)
            {
                case 5: // begin
                    executor.Begin();
                    var descriptor = BitConverter.GetBytes(++transactionId);
                    reply.EnvChangeBytes(8, descriptor, Array.Empty<byte>());
                    break;
                case 7: // commit
                    executor.Commit();
                    reply.EnvChangeBytes(9, Array.Empty<byte>(), BitConverter.GetBytes(transactionId));
                    break;
                case 8: // rollback
                    executor.Rollback();
                    reply.EnvChangeBytes(10, Array.Empty<byte>(), BitConverter.GetBytes(transactionId));
                    break;
                default:
                    throw new SqlError($"Transaction request {request} is not supported");
            }
            reply.Done(0, 0);
        }
        catch (Exception e)
        {
            reply.Error(e as SqlError ?? new SqlError(e.Message));
            reply.Done(0x0002, 0);
        }
    }
}
