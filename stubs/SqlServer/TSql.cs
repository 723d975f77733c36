// Stand-in for SQL Server's client and server together: the project's T-SQL is handed on to SQLite
// (Microsoft.Data.Sqlite). This file turns T-SQL text into SQLite text.
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Data.SqlClient;

/// <summary>
/// A T-SQL batch with its comments removed and its string literals masked as \u0001n\u0002, so that
/// splitting at ';' and the rewrites below never touch the inside of a literal.
/// </summary>
internal sealed class TSqlText
{
    private readonly List<string> literals = new();
    public readonly string Masked;

    public TSqlText(string sql)
    {
        var text = new StringBuilder();
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i], next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            if (c == '\'')
            {
                int j = i + 1;
                while (j < sql.Length && !(sql[j] == '\'' && (j + 1 == sql.Length || sql[j + 1] != '\'')))
                    j += sql[j] == '\'' ? 2 : 1;
                literals.Add(sql[i..Math.Min(j + 1, sql.Length)]);
                text.Append('\u0001').Append(literals.Count - 1).Append('\u0002');
                i = j;
            }
            else if (c == '-' && next == '-')
            {
                while (i + 1 < sql.Length && sql[i + 1] != '\n') i++;
            }
            else if (c == '/' && next == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? sql.Length : end + 1;
                text.Append(' ');
            }
            else text.Append(c);
        }
        Masked = text.ToString();
    }

    public IEnumerable<string> Statements =>
        Masked.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);

    public string Unmask(string masked) =>
        Regex.Replace(masked, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
}

/// <summary>The rewrites from T-SQL to SQLite, on masked text.</summary>
internal static class TSql
{
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    public static Match Match(string s, string pattern) => Regex.Match(s, pattern, Options);

    private static string Replace(string s, string pattern, string replacement) =>
        Regex.Replace(s, pattern, replacement, Options);

    public static string Rewrite(string s)
    {
        // SQL Server refuses an empty IN list, which SQLite would take.
        if (Match(s, @"\bIN\s*\(\s*\)").Success)
            throw new Microsoft.Data.Sqlite.SqliteException("Incorrect syntax near ')'.", 1);
        s = Replace(s, @"\bWITH\s*\(\s*NOLOCK\s*\)", "");
        s = Replace(s, @"\[?\bdbo\]?\.", "");
        s = Replace(s, @"\bISNULL\s*\(", "IFNULL(");
        s = Replace(s, @"\bDATEDIFF\s*\(\s*(\w+)\s*,", "DATEDIFF('$1',");
        s = Replace(s, @"\(\s*MAX\s*\)", "");
        // Only an INTEGER PRIMARY KEY numbers itself in SQLite.
        s = Replace(s, @"\b\w+(\s*\([\d\s,]*\))?\s+PRIMARY\s+KEY\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER PRIMARY KEY");
        if (Match(s, @"^CREATE\s+TABLE\b").Success)
        {
            // Text compares case-insensitively, as under SQL Server's default collation.
            s = Replace(s, @"([(,]\s*[\w\[\]""#]+\s+)(n?varchar|n?char|n?text)\b(\s*\(\s*\d+\s*\))?", "$1$2$3 COLLATE NOCASE");
            s = Replace(s, @"^CREATE\s+TABLE\s+(?=#)", "CREATE TEMP TABLE ");
        }
        // Index names are per table in SQL Server but per schema in SQLite.
        s = Replace(s, @"\bCREATE\s+INDEX\s+(\w+)\s+ON\s+(#{1,2}\w+)", "CREATE INDEX \"$2_$1\" ON $2");
        s = Replace(s, @"(?<![\w""#])#{1,2}\w+", "\"$0\"");
        s = Top(s);
        s = Replace(s, @"\s*\+\s*(?=\u0001)", " || ");
        s = Replace(s, @"(?<=\u0002)\s*\+\s*", " || ");
        return UpdateFrom(s);
    }

    /// <summary><c>SELECT [DISTINCT] TOP n …</c> becomes <c>SELECT [DISTINCT] … LIMIT n</c>, the LIMIT placed where
    /// the (sub)query ends. In SQLite the ORDER BY of a subquery may not name the outer query's columns,
    /// so a sorted one-column subquery computes its sort keys one level down:
    /// <c>(SELECT TOP 1 x FROM … ORDER BY a, b DESC)</c> becomes
    /// <c>(SELECT __v FROM (SELECT x AS __v, a AS __o0, b AS __o1 FROM …) ORDER BY __o0, __o1 DESC LIMIT 1)</c>.</summary>
    private static string Top(string s)
    {
        Match m;
        while ((m = Match(s, @"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?\s")).Success)
        {
            int start = m.Index + m.Length, end = start, depth = 0;
            for (; end < s.Length; end++)
                if (s[end] == '(') depth++;
                else if (s[end] == ')' && depth-- == 0) break;
            string body = s[start..end], distinct = m.Groups[1].Value, limit = " LIMIT " + m.Groups[2].Value;
            var from = TopLevel(body, @"\bFROM\b");
            var order = TopLevel(body, @"\bORDER\s+BY\b");
            string query = $"SELECT {distinct}{body}{limit}";
            if (end < s.Length && from.Count > 0 && order.Count > 0 && TopLevel(body[..from[0]], ",").Count == 0)
            {
                string value = Regex.Replace(body[..from[0]], @"\s+AS\s+\w+\s*$", "", Options);
                var terms = Split(body[(order[^1] + Match(body[order[^1]..], @"ORDER\s+BY").Length)..])
                    .Select(t => Match(t, @"^(.*?)(\s+(?:ASC|DESC))?$")).ToList();
                query = $"SELECT {distinct}__v FROM (SELECT {value} AS __v" +
                        string.Concat(terms.Select((t, i) => $", {t.Groups[1].Value} AS __o{i}")) +
                        $" {body[from[0]..order[^1]]}) ORDER BY " +
                        string.Join(", ", terms.Select((t, i) => $"__o{i}{t.Groups[2].Value}")) + limit;
            }
            s = s[..m.Index] + query + s[end..];
        }
        return s;
    }

    /// <summary>Positions of the pattern outside parentheses.</summary>
    private static List<int> TopLevel(string s, string pattern) =>
        Regex.Matches(s, pattern, Options).Where(m => s[..m.Index].Count(c => c == '(') == s[..m.Index].Count(c => c == ')'))
            .Select(m => m.Index).ToList();

    /// <summary>Splits at the commas outside parentheses.</summary>
    private static List<string> Split(string s)
    {
        var parts = new List<string>();
        int last = 0;
        foreach (int comma in TopLevel(s, ",")) { parts.Add(s[last..comma].Trim()); last = comma + 1; }
        parts.Add(s[last..].Trim());
        return parts;
    }

    /// <summary><c>UPDATE p SET … FROM T p [INNER] JOIN U ON c [WHERE w]</c> becomes
    /// <c>UPDATE T AS p SET … FROM U WHERE (c) [AND (w)]</c>.</summary>
    private static string UpdateFrom(string s)
    {
        var m = Match(s, @"^UPDATE\s+(\w+)\s+SET\s+(.*?)\s+FROM\s+(\S+)\s+(?:AS\s+)?(\w+)\s+(?:INNER\s+)?JOIN\s+(.*?)\s+ON\s+(.*?)(?:\s+WHERE\s+(.*))?$");
        if (!m.Success || !(m.Groups[1].Value.Equals(m.Groups[4].Value, StringComparison.OrdinalIgnoreCase) ||
                            m.Groups[1].Value.Equals(m.Groups[3].Value, StringComparison.OrdinalIgnoreCase)))
            return s;
        return $"UPDATE {m.Groups[3].Value} AS {m.Groups[4].Value} SET {m.Groups[2].Value} FROM {m.Groups[5].Value} WHERE ({m.Groups[6].Value})" +
               (m.Groups[7].Success ? $" AND ({m.Groups[7].Value})" : "");
    }

    /// <summary>A table name as SQL Server's OBJECT_ID and SqlBulkCopy take it: <c>[dbo].[T]</c>, <c>tempdb..##t</c>.</summary>
    public static string TableName(string name) =>
        Regex.Replace(name, @"^\s*(tempdb\.\.|\[?dbo\]?\.)", "", RegexOptions.IgnoreCase).Replace("[", "").Replace("]", "").Trim();

    /// <summary>A parameter value as SQLite should see it: decimals as numbers (Microsoft.Data.Sqlite would bind
    /// them as text, which compares unequal to numbers outside a numeric column).</summary>
    public static object Bindable(object? value) => value switch
    {
        null => DBNull.Value,
        decimal d when d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue => (long)d,
        decimal d => (double)d,
        _ => value
    };

    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    /// <summary>The CLR type SQL Server's client returns for a declared column type; null if unknown.</summary>
    public static Type? ClrType(string? declared) => BaseType(declared) switch
    {
        "decimal" or "numeric" or "money" or "smallmoney" => typeof(decimal),
        "int" or "integer" => typeof(int),
        "smallint" => typeof(short),
        "tinyint" => typeof(byte),
        "bigint" => typeof(long),
        "bit" => typeof(bool),
        "float" => typeof(double),
        "real" => typeof(float),
        "date" or "datetime" or "datetime2" or "smalldatetime" => typeof(DateTime),
        "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" => typeof(string),
        _ => null
    };

    /// <summary>The declared type for a column that holds CLR values of this type.</summary>
    public static string SqlType(Type type) =>
        type == typeof(decimal) ? "decimal" : type == typeof(int) ? "int" : type == typeof(short) ? "smallint" :
        type == typeof(byte) ? "tinyint" : type == typeof(long) ? "bigint" : type == typeof(bool) ? "bit" :
        type == typeof(double) ? "float" : type == typeof(float) ? "real" : type == typeof(DateTime) ? "datetime" :
        type == typeof(byte[]) ? "varbinary" : "varchar COLLATE NOCASE";

    /// <summary>sys.columns' system_type_id and scale for a declared type, e.g. decimal(18,2) → (106, 2).</summary>
    public static (byte Id, byte Scale) SystemType(string declared)
    {
        var scale = Regex.Match(declared, @",\s*(\d+)\s*\)");
        string type = BaseType(declared) ?? "";
        byte id = type switch
        {
            "bit" => 104, "tinyint" => 48, "smallint" => 52, "int" or "integer" => 56, "bigint" => 127,
            "real" => 59, "float" => 62, "decimal" => 106, "numeric" => 108, "money" => 60, "smallmoney" => 122,
            "date" => 40, "time" => 41, "datetime2" => 42, "datetime" => 61, "smalldatetime" => 58,
            "char" => 175, "varchar" => 167, "text" => 35, "nchar" => 239, "nvarchar" => 231, "ntext" => 99,
            _ => 0
        };
        byte s = type switch
        {
            "decimal" or "numeric" => scale.Success ? byte.Parse(scale.Groups[1].Value) : (byte)0,
            "money" or "smallmoney" => 4, "datetime" => 3, "datetime2" or "time" => 7,
            _ => 0
        };
        return (id, s);
    }

    private static string? BaseType(string? declared) =>
        declared is null ? null : Regex.Match(declared, @"^\s*(\w*)").Groups[1].Value.ToLowerInvariant();
}
