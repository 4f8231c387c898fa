// Part of the SQL Server stand-in (see Program.cs): runs the statements of one session on SQLite,
// after rewriting the T-SQL forms that SQLite lacks, and writes the results as TDS tokens.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public class Executor : IDisposable
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    public static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_TRACE") == "1";

    private SqliteConnection connection;
    private string database;
    private bool inTransaction;
    private bool changedRows;

    public Executor(string database) => Open(database);

    private void Open(string name)
    {
        connection?.Dispose();
        database = name;
        bool master = name.Equals("master", StringComparison.OrdinalIgnoreCase);
        // The master database lives in memory here and is lost whenever the session reopens,
        // unlike SQL Server, whose master database persists.
        connection = new SqliteConnection(master ? "Data Source=:memory:" : $"Data Source={Database.FileOf(name)};Pooling=False");
        connection.Open();
        NonQuery("PRAGMA journal_mode=WAL; PRAGMA recursive_triggers=OFF; PRAGMA busy_timeout=30000;");
        inTransaction = false;
    }

    public void Reset(string loginDatabase, bool keepTransaction)
    {
        if (Trace) Console.WriteLine($"[{database}] reset");
        if (inTransaction && !keepTransaction) Rollback();
        if (!database.Equals(loginDatabase, StringComparison.OrdinalIgnoreCase) || !Database.Exists(database))
            Open(loginDatabase);
    }

    public void Begin() { NonQuery("BEGIN IMMEDIATE"); inTransaction = true; }
    public void Commit() { if (inTransaction) NonQuery("COMMIT"); inTransaction = false; }
    public void Rollback() { if (inTransaction) NonQuery("ROLLBACK"); inTransaction = false; }

    public void Dispose() => connection?.Dispose();

    private void NonQuery(string sql)
    {
        if (Trace) Console.WriteLine($"[{database}] {sql}");
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>Runs a batch, or the statement of sp_executesql (inProc), writing one DONE a statement.</summary>
    public void Run(string sql, Dictionary<string, object> parameters, TdsWriter reply, bool inProc)
    {
        if (Trace) Console.WriteLine($"[{database}] {sql} {string.Join(", ", parameters.Select(p => $"@{p.Key}={p.Value}"))}");
        byte done = inProc ? (byte)0xFF : (byte)0xFD;
        var statements = Whole(sql) ? new List<string> { sql.Trim() } : Split(sql);
        for (int i = 0; i < statements.Count; i++)
        {
            ushort more = (ushort)(i < statements.Count - 1 || inProc ? 0x01 : 0x00);
            try
            {
                changedRows = false;
                long count = Execute(statements[i], parameters, reply);
                reply.DoneToken(done, (ushort)(more | (count >= 0 ? 0x10 : 0)), Math.Max(0, count), changedRows ? (ushort)0xC5 : (ushort)0xC1);
            }
            catch (Exception e) when (e is SqliteException || e is SqlError || e is InvalidOperationException || e is FormatException)
            {
                if (Trace) Console.WriteLine("  error: " + e.Message);
                reply.Error(e as SqlError ?? new SqlError(e is SqliteException s ? s.Message.Replace("SQLite Error " + s.SqliteErrorCode + ": ", "") : e.Message));
                reply.DoneToken(done, (ushort)(0x02 | (inProc ? 0x01 : 0)), 0);
                return;
            }
        }
    }

    /// <summary>Runs a procedure that CREATE PROCEDURE stored, with the caller's named parameters.</summary>
    public void RunProcedure(string name, Dictionary<string, object> parameters, TdsWriter reply)
    {
        name = Regex.Replace(name, @"^(\[?dbo\]?\.)", "", Options).Trim('[', ']');
        string body = null;
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT body FROM __procedures WHERE name = @name COLLATE NOCASE";
            command.Parameters.AddWithValue("@name", name);
            body = command.ExecuteScalar() as string;
        }
        catch (SqliteException) { }
        if (body == null)
        {
            reply.Error(new SqlError($"Could not find stored procedure '{name}'.", 2812));
            reply.DoneToken(0xFF, 0x03, 0);
            return;
        }
        Run(body, parameters, reply, true);
    }

    /// <summary>Batches that are one statement, whatever keywords they hold.</summary>
    private static bool Whole(string sql) =>
        Regex.IsMatch(sql, @"^\s*(CREATE\s+PROC|IF\s)", Options);

    /// <summary>
    /// Splits a batch into statements: at a semicolon, or where a line starts with a statement
    /// keyword outside parentheses and string literals (EF sends its statements without semicolons).
    /// </summary>
    public static List<string> Split(string sql)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        int depth = 0;
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (c == '\'')
            {
                int end = SqlRewriter.LiteralEnd(sql, i);
                current.Append(sql, i, Math.Min(end + 1, sql.Length) - i);
                i = end;
                continue;
            }
            if (c == '[')
            {
                int end = sql.IndexOf(']', i);
                if (end < 0) end = sql.Length - 1;
                current.Append(sql, i, end - i + 1);
                i = end;
                continue;
            }
            if (c == '(') depth++;
            if (c == ')') depth--;
            if (c == ';' && depth == 0)
            {
                Add(result, current);
                continue;
            }
            if (c == '\n' && depth == 0)
            {
                var rest = sql.Substring(i + 1);
                var previous = current.ToString().TrimEnd();
                if (Regex.IsMatch(rest, @"^\s*(SELECT|INSERT|UPDATE|DELETE|CREATE|ALTER)\b", RegexOptions.IgnoreCase)
                    && previous.Length > 0 && !Regex.IsMatch(previous, @"(\bUNION|\bALL|\bEXCEPT|\bINTERSECT|\(|\bAS)$", RegexOptions.IgnoreCase))
                {
                    Add(result, current);
                    continue;
                }
            }
            current.Append(c);
        }
        Add(result, current);
        return result;
    }

    private static void Add(List<string> result, StringBuilder current)
    {
        if (current.ToString().Trim().Length > 0) result.Add(current.ToString().Trim());
        current.Clear();
    }

    /// <summary>Runs one statement; returns its row count, or -1 where none applies.</summary>
    private long Execute(string statement, Dictionary<string, object> parameters, TdsWriter reply)
    {
        Match m;
        if ((m = Regex.Match(statement, @"db_id\s*\(\s*N?'([^']+)'\s*\)", Options)).Success)
            return Answer(reply, "", Database.Exists(m.Groups[1].Value) ? 1 : 0);
        if ((m = Regex.Match(statement, @"^create\s+database\s+\[?([^\]\s]+)\]?", Options)).Success)
        {
            Database.Create(m.Groups[1].Value);
            return -1;
        }
        if ((m = Regex.Match(statement, @"^drop\s+database\s+\[?([^\]\s]+)\]?", Options)).Success)
        {
            Database.Drop(m.Groups[1].Value);
            return -1;
        }
        // ALTER DATABASE is accepted and has no effect here, unlike SQL Server.
        if (Regex.IsMatch(statement, @"alter\s+database", Options))
            return -1;
        // The parameter list between the name and AS is dropped, so declared parameter types and
        // defaults are lost. SQL Server, by contrast, applies a parameter's default when the
        // caller omits it.
        if ((m = Regex.Match(statement, @"^create\s+proc(?:edure)?\s+(?:\[?dbo\]?\.)?\[?(\w+)\]?.*?\bAS\b\s*(.*)$", Options)).Success)
        {
            NonQuery("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT NOT NULL)");
            using var command = connection.CreateCommand();
            command.CommandText = "INSERT INTO __procedures (name, body) VALUES (@name, @body)";
            command.Parameters.AddWithValue("@name", m.Groups[1].Value);
            command.Parameters.AddWithValue("@body", m.Groups[2].Value.Trim());
            command.ExecuteNonQuery();
            return -1;
        }

        var extra = new List<string>();
        string sql = SqlRewriter.Rewrite(statement, extra);
        long result = Query(sql, parameters, reply);
        foreach (var follow in extra) NonQuery(follow);
        return result;
    }

    private static long Answer(TdsWriter reply, string name, int value)
    {
        var columns = new List<(string, ColumnType)> { (name, ColumnType.Int) };
        reply.ColumnMetadata(columns);
        reply.Row(columns, new object[] { value });
        return 1;
    }

    private long Query(string sql, Dictionary<string, object> parameters, TdsWriter reply)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (Match p in Regex.Matches(sql, @"@(\w+)"))
        {
            string name = p.Groups[1].Value;
            if (command.Parameters.Contains("@" + name) || !parameters.TryGetValue(name, out var value)) continue;
            command.Parameters.AddWithValue("@" + name, Values.ToSqlite(value));
        }
        using var reader = command.ExecuteReader();
        // An INSERT, UPDATE or DELETE reports its rows as affected, as SQL Server does.
        changedRows = reader.FieldCount == 0 && reader.RecordsAffected >= 0;
        if (reader.FieldCount == 0)
            return reader.RecordsAffected;

        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        var casts = SqlRewriter.CastTypes(sql);
        var columns = new List<(string, ColumnType)>();
        for (int i = 0; i < reader.FieldCount; i++)
        {
            string name = reader.GetName(i);
            string declared = "";
            try { declared = reader.GetDataTypeName(i).ToLowerInvariant(); } catch (Exception) { }
            ColumnType type;
            if (declared is "" or "integer" or "real" or "text" or "blob")
            {
                if (!casts.TryGetValue(name, out var cast) || !Values.TryDeclared(cast, out type))
                    type = Values.FromValue(rows.Select(r => r[i]).FirstOrDefault(v => v != null));
            }
            else if (!Values.TryDeclared(declared, out type))
                type = ColumnType.String;
            columns.Add((name, type));
        }
        reply.ColumnMetadata(columns);
        foreach (var row in rows) reply.Row(columns, row);
        return rows.Count;
    }
}

/// <summary>Conversions between SQL Server's values and types and SQLite's.</summary>
public static class Values
{
    public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    public static object ToSqlite(object value) => value switch
    {
        null => DBNull.Value,
        DateTime d => d.ToString(DateTimeFormat, CultureInfo.InvariantCulture),
        _ => value
    };

    public static DateTime ParseDateTime(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.None);

    public static bool TryDeclared(string declared, out ColumnType type)
    {
        declared = declared.ToLowerInvariant();
        type = declared switch
        {
            _ when declared.Contains("bit") => ColumnType.Bit,
            _ when declared.Contains("bigint") => ColumnType.BigInt,
            _ when declared.Contains("int") => ColumnType.Int,
            _ when declared.Contains("float") || declared.Contains("real") || declared.Contains("double") => ColumnType.Float,
            _ when declared.Contains("date") => ColumnType.DateTime,
            _ when declared.Contains("char") || declared.Contains("text") => ColumnType.String,
            _ when declared.Contains("binary") || declared.Contains("rowversion") || declared.Contains("blob") => ColumnType.Binary,
            _ => (ColumnType)(-1)
        };
        return (int)type >= 0;
    }

    public static ColumnType FromValue(object value) => value switch
    {
        double => ColumnType.Float,
        byte[] => ColumnType.Binary,
        string s when Regex.IsMatch(s, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{7}$") => ColumnType.DateTime,
        string => ColumnType.String,
        _ => ColumnType.Int
    };
}
