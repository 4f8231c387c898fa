// Part of the SQL Server stand-in (see Program.cs): rewrites the T-SQL that EF6 and DataWrapper send
// into SQLite's dialect. Only the forms this program sends are handled.
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

public static class SqlRewriter
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    /// <summary>
    /// Rewrites one statement. DDL that SQLite needs to follow with more statements (triggers for
    /// row versions and foreign keys) adds them to <paramref name="extra"/>.
    /// </summary>
    public static string Rewrite(string sql, List<string> extra)
    {
        sql = Regex.Replace(sql, @"serverproperty\s*\(\s*'EngineEdition'\s*\)", "3", Options);
        sql = OutsideLiterals(sql, Common);

        Match m;
        if ((m = Regex.Match(sql, @"^CREATE\s+TABLE\s+\[(\w+)\]", Options)).Success)
            return CreateTable(sql, m.Groups[1].Value, extra);
        if ((m = Regex.Match(sql, @"^CREATE\s+(UNIQUE\s+)?INDEX\s+\[([^\]]+)\]\s+ON\s+\[(\w+)\]", Options)).Success)
            // SQLite's index names are per database, SQL Server's per table.
            return $"CREATE {m.Groups[1].Value}INDEX [{m.Groups[3].Value}_{m.Groups[2].Value}] ON [{m.Groups[3].Value}]" + sql.Substring(m.Length);
        if ((m = Regex.Match(sql, @"^ALTER\s+TABLE\s+\[(\w+)\]\s+ADD\s+CONSTRAINT\s+\[([^\]]+)\]\s+FOREIGN\s+KEY\s*\(\[(\w+)\]\)\s*REFERENCES\s+\[(\w+)\]\s*\(\[(\w+)\]\)", Options)).Success)
            return ForeignKey(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value, m.Groups[5].Value, extra);

        sql = Regex.Replace(sql, @"^INSERT\s+(?!INTO\b)", "INSERT INTO ", Options);
        sql = Regex.Replace(sql, @"^DELETE\s+(?!FROM\b)", "DELETE FROM ", Options);
        sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.TABLES", "(SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')", Options);
        sql = Regex.Replace(sql, @"OFFSET\s+(\S+)\s+ROWS\s+FETCH\s+NEXT\s+(\S+)\s+ROWS\s+ONLY", "LIMIT $2 OFFSET $1", Options);
        sql = Regex.Replace(sql, @"OFFSET\s+(\S+)\s+ROWS", "LIMIT -1 OFFSET $1", Options);
        return Top(sql);
    }

    /// <summary>Rewrites that apply everywhere outside string literals.</summary>
    private static string Common(string part, bool beforeLiteral, bool afterLiteral)
    {
        part = Regex.Replace(part, @"\[dbo\]\.", "", Options);
        part = Regex.Replace(part, @"\b0x([0-9A-F]+)\b", "X'$1'", Options);
        part = Regex.Replace(part, @"@@ROWCOUNT", "changes()", Options);
        part = Regex.Replace(part, @"scope_identity\s*\(\s*\)", "last_insert_rowid()", Options);
        if (beforeLiteral)
        {
            // N'..' is a plain literal to SQLite; + next to a string literal concatenates.
            part = Regex.Replace(part, @"(?<!\w)N$", "");
            part = Regex.Replace(part, @"\+\s*$", "|| ");
        }
        if (afterLiteral)
            part = Regex.Replace(part, @"^\s*\+", " ||");
        return part;
    }

    private static string OutsideLiterals(string sql, Func<string, bool, bool, string> rewrite)
    {
        var result = new StringBuilder();
        int i = 0;
        bool afterLiteral = false;
        while (i < sql.Length)
        {
            int start = sql.IndexOf('\'', i);
            if (start < 0)
            {
                result.Append(rewrite(sql.Substring(i), false, afterLiteral));
                break;
            }
            result.Append(rewrite(sql.Substring(i, start - i), true, afterLiteral));
            int end = LiteralEnd(sql, start);
            result.Append(sql, start, Math.Min(end + 1, sql.Length) - start);
            i = end + 1;
            afterLiteral = true;
        }
        return result.ToString();
    }

    /// <summary>The index of the quote that closes the string literal opening at start.</summary>
    public static int LiteralEnd(string sql, int start)
    {
        int end = start + 1;
        while (end < sql.Length && !(sql[end] == '\'' && (end + 1 >= sql.Length || sql[end + 1] != '\''))) end += sql[end] == '\'' ? 2 : 1;
        return end;
    }

    /// <summary>TOP (n) becomes LIMIT n at the end of the same nesting level.</summary>
    private static string Top(string sql)
    {
        while (true)
        {
            var m = Regex.Match(sql, @"\bTOP\s*\(\s*([^)]+?)\s*\)\s*", Options);
            if (!m.Success) return sql;
            int depth = 0, end = m.Index + m.Length;
            for (; end < sql.Length; end++)
            {
                if (sql[end] == '\'') end = LiteralEnd(sql, end);
                else if (sql[end] == '(') depth++;
                else if (sql[end] == ')' && --depth < 0) break;
            }
            sql = sql.Substring(0, m.Index) + sql.Substring(m.Index + m.Length, end - m.Index - m.Length).TrimEnd()
                + " LIMIT " + m.Groups[1].Value + " " + sql.Substring(end);
        }
    }

    private static string CreateTable(string sql, string table, List<string> extra)
    {
        var identity = Regex.Match(sql, @"\[(\w+)\]\s+\[int\]\s+NOT\s+NULL\s+IDENTITY", Options);
        if (identity.Success)
        {
            // Ids are not reused after deletes, as on SQL Server.
            sql = sql.Replace(identity.Value, $"[{identity.Groups[1].Value}] INTEGER PRIMARY KEY AUTOINCREMENT");
            sql = Regex.Replace(sql, @",\s*CONSTRAINT\s+\[[^\]]+\]\s+PRIMARY\s+KEY\s*\(\s*\[" + identity.Groups[1].Value + @"\]\s*\)", "", Options);
        }
        sql = Regex.Replace(sql, @"\]\s+\[(\w+)\](\((max|\d+(,\s*\d+)?)\))?", "] $1", Options);
        var rowVersion = Regex.Match(sql, @"\[(\w+)\]\s+rowversion\s+NOT\s+NULL", Options);
        if (rowVersion.Success)
        {
            // A rowversion is new on every insert and update.
            sql = sql.Replace(rowVersion.Value, rowVersion.Value + " DEFAULT (randomblob(8))");
            extra.Add($"CREATE TRIGGER [{table}_{rowVersion.Groups[1].Value}] AFTER UPDATE ON [{table}] BEGIN " +
                      $"UPDATE [{table}] SET [{rowVersion.Groups[1].Value}] = randomblob(8) WHERE rowid = NEW.rowid; END");
        }
        return sql;
    }

    /// <summary>
    /// SQLite cannot add a foreign key to an existing table, so triggers enforce it, with SQLite's
    /// own message for a failed foreign key.
    /// </summary>
    private static string ForeignKey(string child, string name, string column, string parent, string key, List<string> extra)
    {
        string fail = $"SELECT RAISE(ABORT, 'FOREIGN KEY constraint failed: {name.Replace("'", "''")}'); END";
        string missingParent = $"NEW.[{column}] IS NOT NULL AND NOT EXISTS (SELECT 1 FROM [{parent}] WHERE [{key}] = NEW.[{column}])";
        extra.Add($"CREATE TRIGGER [{name}_update] BEFORE UPDATE OF [{column}] ON [{child}] WHEN {missingParent} BEGIN {fail}");
        extra.Add($"CREATE TRIGGER [{name}_delete] BEFORE DELETE ON [{parent}] WHEN EXISTS (SELECT 1 FROM [{child}] WHERE [{column}] = OLD.[{key}]) BEGIN {fail}");
        return $"CREATE TRIGGER [{name}_insert] BEFORE INSERT ON [{child}] WHEN {missingParent} BEGIN {fail}";
    }

    /// <summary>The SQL Server type of each column that a CAST(... AS type) AS [alias] gives.</summary>
    public static Dictionary<string, string> CastTypes(string sql)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in Regex.Matches(sql, @"cast\s*\((?:[^()]|\([^()]*\))*?\s+as\s+(\w+)\s*(?:\(\s*\d+\s*\))?\s*\)\s*(?:END\s*)?AS\s*\[(\w+)\]", Options))
            result.TryAdd(m.Groups[2].Value, m.Groups[1].Value);
        return result;
    }
}
