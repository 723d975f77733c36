// Stand-in for SQL Server's client and server together: a connection to a SQLite database
// (Microsoft.Data.Sqlite) that speaks the project's T-SQL. The connection string is SQLite's
// ("Data Source=path"). This folder is the only place that knows it is not SQL Server.
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public class SqlConnection : SqliteConnection
{
    /// <summary>sp_getapplock locks held by this connection: an OS file lock each, so that other
    /// connections and other processes see them.</summary>
    private readonly Dictionary<string, FileStream> appLocks = new();

    public SqlConnection(string connectionString) : base(connectionString) => AddFunctions();

    /// <summary>Without pooling, closing really closes: temp tables and locks go, the file can be deleted.</summary>
    public override string ConnectionString
    {
        get => base.ConnectionString;
        set => base.ConnectionString = string.IsNullOrEmpty(value) ? value
            : new SqliteConnectionStringBuilder(value) { Pooling = false }.ToString();
    }

    public new SqlCommand CreateCommand() => new() { Connection = this };

    protected override DbCommand CreateDbCommand() => CreateCommand();

    public new SqlTransaction BeginTransaction(IsolationLevel isolationLevel) =>
        new(this, base.BeginTransaction(isolationLevel));

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

    public override void Close()
    {
        foreach (var file in appLocks.Values) file.Dispose();
        appLocks.Clear();
        base.Close();
    }

    /// <summary>The transaction open on this connection; the stand-in runs every statement in it.</summary>
    internal SqliteTransaction? Current => Transaction;

    private void AddFunctions()
    {
        CreateFunction("GETDATE", () => DateTime.Now);
        CreateFunction("LEN", (object? s) => s is null ? (int?)null : Text(s).TrimEnd(' ').Length);
        CreateFunction("LEFT", (object? s, long? n) => s is null || n is null ? null : Text(s)[..(int)Math.Min(n.Value, Text(s).Length)]);
        CreateFunction("DATEDIFF", (string part, object? from, object? to) =>
            from is null || to is null ? (int?)null : DateDiff(part, Date(from), Date(to)));
        CreateFunction("APPLOCK_MODE", (string? principal, string resource, string? owner) =>
            appLocks.ContainsKey(resource) ? "Exclusive" : "NoLock");
        CreateFunction("OBJECT_ID", (string? name) => name is null ? null : TSql.TableName(name).ToLowerInvariant());
        CreateFunction("OBJECT_ID", (string? name, string? type) => name is null ? null : TSql.TableName(name).ToLowerInvariant());
    }

    private static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture)!;

    private static DateTime Date(object value) => Convert.ToDateTime(value, CultureInfo.InvariantCulture);

    /// <summary>Boundaries crossed, like SQL Server: DATEDIFF(m, '2024-01-31', '2024-02-01') = 1.</summary>
    private static int DateDiff(string part, DateTime from, DateTime to) => part.ToLowerInvariant() switch
    {
        "m" or "mm" or "month" => (to.Year - from.Year) * 12 + to.Month - from.Month,
        "d" or "dd" or "day" => (to.Date - from.Date).Days,
        _ => throw new NotSupportedException($"DATEDIFF({part}, …)")
    };

    /// <summary>sp_getapplock, exclusive, owned by this connection, not waiting: 0 granted, -1 held elsewhere.</summary>
    internal int GetAppLock(string resource)
    {
        if (appLocks.ContainsKey(resource)) return 0;
        try
        {
            appLocks[resource] = new FileStream(LockFile(resource), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return 0;
        }
        catch (IOException)
        {
            return -1;
        }
    }

    /// <summary>sp_releaseapplock: 0 released, -999 not held by this connection.</summary>
    internal int ReleaseAppLock(string resource)
    {
        if (!appLocks.Remove(resource, out var file)) return -999;
        file.Dispose();
        return 0;
    }

    private string LockFile(string resource)
    {
        string database = Path.GetFullPath(new SqliteConnectionStringBuilder(ConnectionString).DataSource);
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(database + "\n" + resource));
        return Path.Combine(Path.GetTempPath(), "sqlserver-applock-" + Convert.ToHexString(hash)[..32]);
    }

    /// <summary>Declared type of the first column of this name in any table (the database's, then the
    /// temp tables), for result columns that are expressions.</summary>
    internal string? DeclaredType(string column) => (string?)Query(
        "SELECT p.type FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' AND p.name = @c COLLATE NOCASE " +
        "UNION ALL SELECT p.type FROM sqlite_temp_master m, pragma_table_info(m.name, 'temp') p " +
        "WHERE m.type = 'table' AND m.name <> 'sys.columns' AND p.name = @c COLLATE NOCASE LIMIT 1",
        ("@c", column)).FirstOrDefault()?[0];

    /// <summary>Column names of a table in declaration order.</summary>
    internal List<string> Columns(string table) =>
        Query("SELECT name FROM pragma_table_info(@t) ORDER BY cid", ("@t", table)).Select(r => (string)r[0]).ToList();

    /// <summary>Fills temp table "sys.columns" (object_id, name, system_type_id, scale) from the declared
    /// types of all tables; object_id is the table name as OBJECT_ID gives it.</summary>
    internal void RefreshSysColumns()
    {
        var columns = Query(
            "SELECT m.name, p.name, p.type FROM sqlite_master m, pragma_table_info(m.name) p WHERE m.type = 'table' " +
            "UNION ALL SELECT m.name, p.name, p.type FROM sqlite_temp_master m, pragma_table_info(m.name, 'temp') p " +
            "WHERE m.type = 'table' AND m.name <> 'sys.columns'");
        Query("DROP TABLE IF EXISTS temp.\"sys.columns\"");
        Query("CREATE TEMP TABLE \"sys.columns\" (object_id varchar, name varchar, system_type_id tinyint, scale tinyint)");
        Insert("sys.columns", ["object_id", "name", "system_type_id", "scale"], columns.Select(c =>
        {
            var (id, scale) = TSql.SystemType((string)c[2]);
            return new object?[] { TSql.TableName((string)c[0]).ToLowerInvariant(), c[1], id, scale };
        }), 30);
    }

    /// <summary>Inserts rows in one step (a savepoint), inside the current transaction if there is one.</summary>
    internal void Insert(string table, IReadOnlyList<string> columns, IEnumerable<object?[]> rows, int timeout)
    {
        using var command = new SqliteCommand(
            $"INSERT INTO {TSql.Quote(table)} ({string.Join(", ", columns.Select(TSql.Quote))}) " +
            $"VALUES ({string.Join(", ", columns.Select((_, i) => "@p" + i))})", this, Current) { CommandTimeout = timeout };
        var parameters = columns.Select((_, i) => command.Parameters.Add(new SqliteParameter { ParameterName = "@p" + i })).ToArray();
        Query("SAVEPOINT bulk");
        try
        {
            foreach (var row in rows)
            {
                for (int i = 0; i < parameters.Length; i++) parameters[i].Value = TSql.Bindable(row[i]);
                command.ExecuteNonQuery();
            }
            Query("RELEASE bulk");
        }
        catch
        {
            Query("ROLLBACK TO bulk; RELEASE bulk");
            throw;
        }
    }

    /// <summary>Plain SQLite, inside the current transaction; all rows as raw values.</summary>
    internal List<object?[]> Query(string sql, params (string Name, object Value)[] parameters)
    {
        using var command = new SqliteCommand(sql, this, Current);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            reader.GetValues(row!);
            rows.Add(row);
        }
        return rows;
    }
}
