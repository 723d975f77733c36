// Stand-in for SQL Server's client and server together: a command whose T-SQL batch runs on the
// SQLite database behind SqlConnection, statement by statement, and whose results carry the CLR
// types SQL Server's client would return.
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public class SqlCommand : SqliteCommand
{
    private DbTransaction? transaction;

    public SqlCommand() { }

    /// <summary>Kept only to be read back: statements always run in the connection's open transaction.</summary>
    protected override DbTransaction? DbTransaction { get => transaction; set => transaction = value; }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        var results = new Batch(this).Run().Results;
        // The whole batch runs and its result sets are buffered in DataTables before the reader is
        // returned, unlike SqlClient, whose SqlDataReader streams rows from the server as they are
        // read.
        return new DataTableReader(results.Count > 0 ? results.ToArray() : [new DataTable()]);
    }

    public override object? ExecuteScalar()
    {
        var results = new Batch(this).Run().Results;
        return results.Count > 0 && results[0].Rows.Count > 0 ? results[0].Rows[0][0] : null;
    }

    public override int ExecuteNonQuery() => new Batch(this).Run().Affected;

    /// <summary>One run of the command text: its variables (DECLARE), result sets and affected rows.</summary>
    private sealed class Batch(SqlCommand command)
    {
        private readonly SqlConnection connection = (SqlConnection)command.Connection!;
        private readonly TSqlText sql = new(command.CommandText);
        private readonly Dictionary<string, object?> variables = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<DataTable> Results = new();
        public int Affected = -1;

        public Batch Run()
        {
            foreach (string statement in sql.Statements) Statement(statement);
            return this;
        }

        private void Statement(string s)
        {
            Match m;
            if ((m = TSql.Match(s, @"^DECLARE\s+(@\w+)\s+\w+(?:\s*\([^)]*\))?(?:\s*=\s*(.+))?$")).Success)
                variables[m.Groups[1].Value] = m.Groups[2].Success ? Scalar("SELECT " + m.Groups[2].Value) : null;
            else if ((m = TSql.Match(s, @"^IF\s+OBJECT_ID\s*\([^)]*\)\s+IS\s+NOT\s+NULL\s+DROP\s+TABLE\s+(.+)$")).Success)
                Execute("DROP TABLE IF EXISTS " + m.Groups[1].Value);
            else if ((m = TSql.Match(s, @"^IF\s+(.+?)\s+((?:EXEC|DROP|SELECT|UPDATE|INSERT|DELETE|CREATE)\b.*)$")).Success)
            {
                if (Convert.ToInt64(Scalar($"SELECT CASE WHEN {m.Groups[1].Value} THEN 1 ELSE 0 END")) == 1)
                    Statement(m.Groups[2].Value);
            }
            else if ((m = TSql.Match(s, @"^EXEC(?:UTE)?\s+(?:(@\w+)\s*=\s*)?(?:sys\.)?(\w+)\s*(.*)$")).Success)
            {
                int result = Procedure(m.Groups[2].Value, m.Groups[3].Value);
                if (m.Groups[1].Success) variables[m.Groups[1].Value] = result;
            }
            else if ((m = TSql.Match(s, @"^(SELECT\s.*?)\s+INTO\s+(\S+)\s+(FROM\s.*)$")).Success)
                SelectInto(m.Groups[1].Value + " " + m.Groups[3].Value, m.Groups[2].Value);
            else if ((m = TSql.Match(s, @"^UPDATE\s+(\S+)\s+SET\s+(.*?)\s+OUTPUT\s+(.*?)\s+WHERE\s+(.*)$")).Success)
            {
                // OUTPUT deleted.c: the old values, read before the update, in one step with it.
                string table = m.Groups[1].Value, where = m.Groups[4].Value;
                string output = Regex.Replace(m.Groups[3].Value, @"\bdeleted\.", "", RegexOptions.IgnoreCase);
                try
                {
                    Execute($"SAVEPOINT output_deleted; SELECT {output} FROM {table} WHERE {where}; " +
                            $"UPDATE {table} SET {m.Groups[2].Value} WHERE {where}; RELEASE output_deleted");
                }
                catch
                {
                    Undo("output_deleted");
                    throw;
                }
            }
            else if ((m = TSql.Match(s, @"^DROP\s+TABLE\s+([^,]+,.*)$")).Success)
                Execute(string.Join("; ", m.Groups[1].Value.Split(',').Select(t => "DROP TABLE " + t.Trim())));
            else
                Execute(s);
        }

        /// <summary>Rolls back to the savepoint, if it was reached.</summary>
        private void Undo(string savepoint)
        {
            try { connection.Query($"ROLLBACK TO {savepoint}; RELEASE {savepoint}"); }
            catch (SqliteException) { }
        }

        /// <summary>sp_getapplock / sp_releaseapplock with named arguments (@Resource=…, …).</summary>
        private int Procedure(string name, string arguments)
        {
            var args = arguments.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Split('=', 2))
                .ToDictionary(a => a[0].Trim(), a => Scalar("SELECT " + a[1]), StringComparer.OrdinalIgnoreCase);
            // Only @Resource is used and only sp_getapplock and sp_releaseapplock run; the other
            // named arguments are evaluated but ignored, and any other procedure throws, unlike
            // SQL Server, which runs any procedure and honours @LockMode, @LockOwner and
            // @LockTimeout.
            string resource = Convert.ToString(args["@Resource"], CultureInfo.InvariantCulture)!;
            return name.ToLowerInvariant() switch
            {
                "sp_getapplock" => connection.GetAppLock(resource),
                "sp_releaseapplock" => connection.ReleaseAppLock(resource),
                _ => throw new NotSupportedException("EXEC " + name)
            };
        }

        /// <summary>SELECT … INTO t FROM …: t is created with the result's column types, then filled.</summary>
        private void SelectInto(string select, string target)
        {
            DataTable data = Query(select).Single();
            string table = TSql.TableName(target);
            var columns = data.Columns.Cast<DataColumn>().ToList();
            connection.Query($"CREATE {(table.StartsWith('#') ? "TEMP " : "")}TABLE {TSql.Quote(table)} (" +
                             string.Join(", ", columns.Select(c => TSql.Quote(c.ColumnName) + " " + TSql.SqlType(c.DataType))) + ")");
            connection.Insert(table, columns.Select(c => c.ColumnName).ToList(),
                              data.Rows.Cast<DataRow>().Select(r => r.ItemArray), command.CommandTimeout);
            Affected = Math.Max(Affected, 0) + data.Rows.Count;
        }

        private void Execute(string masked) => Results.AddRange(Query(masked));

        private List<DataTable> Query(string masked)
        {
            string text = TSql.Rewrite(masked);
            if (TSql.Match(text, @"\bsys\.columns\b").Success)
            {
                connection.RefreshSysColumns();
                text = Regex.Replace(text, @"\bsys\.columns\b", "temp.\"sys.columns\"", RegexOptions.IgnoreCase);
            }
            using var inner = Inner(text);
            using var reader = inner.ExecuteReader();
            var tables = new List<DataTable>();
            do
            {
                if (reader.FieldCount > 0) tables.Add(Materialize(reader));
            } while (reader.NextResult());
            if (reader.RecordsAffected >= 0) Affected = Math.Max(Affected, 0) + reader.RecordsAffected;
            return tables;
        }

        private object? Scalar(string masked)
        {
            using var inner = Inner(TSql.Rewrite(masked));
            return inner.ExecuteScalar() is var value and not DBNull ? value : null;
        }

        /// <summary>A plain SQLite command for SQLite text, with the command's parameters and the batch's variables.</summary>
        private SqliteCommand Inner(string masked)
        {
            // The command's own Transaction is never checked, so each statement joins the
            // connection's current transaction, whereas SqlClient throws InvalidOperationException
            // when a local transaction is pending and the command's Transaction is not set to it.
            var inner = new SqliteCommand(sql.Unmask(masked), connection, connection.Current) { CommandTimeout = command.CommandTimeout };
            foreach (SqliteParameter p in command.Parameters) inner.Parameters.AddWithValue(p.ParameterName, TSql.Bindable(p.Value));
            foreach (var v in variables) inner.Parameters.AddWithValue(v.Key, TSql.Bindable(v.Value));
            return inner;
        }

        /// <summary>
        /// Reads a result set into a DataTable typed as SQL Server's client would type it: a table column by
        /// its declared type; an expression by the declared type of a table column of the same name if its
        /// values fit that type, else by its values (dates as DateTime, other text as string, numbers as decimal).
        /// </summary>
        private DataTable Materialize(SqliteDataReader reader)
        {
            var schema = reader.GetSchemaTable();
            int count = reader.FieldCount;
            var types = new Type?[count];
            var named = new Type?[count];
            for (int i = 0; i < count; i++)
                if ((bool)schema.Rows[i]["IsExpression"]) named[i] = TSql.ClrType(connection.DeclaredType(reader.GetName(i)));
                else types[i] = TSql.ClrType(reader.GetDataTypeName(i));

            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[count];
                for (int i = 0; i < count; i++)
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : types[i] is { } type ? Read(reader, i, type) : reader.GetValue(i);
                rows.Add(row);
            }

            var table = new DataTable();
            for (int i = 0; i < count; i++)
            {
                if (types[i] is null)
                {
                    var values = rows.Select(r => r[i]).Where(v => v is not DBNull).ToList();
                    var type = types[i] = named[i] is { } t && Fits(t, values) ? t : Guess(values);
                    foreach (var row in rows)
                        if (row[i] is not DBNull) row[i] = Convert.ChangeType(row[i], type, CultureInfo.InvariantCulture);
                }
                string name = reader.GetName(i), unique = name;
                // A repeated column name gets a number (a second ID becomes ID1), unlike
                // SqlDataReader, which returns the repeated name as sent.
                for (int k = 1; table.Columns.Contains(unique); k++) unique = name + k;
                table.Columns.Add(unique, types[i]!);
            }
            foreach (var row in rows) table.Rows.Add(row);
            return table;
        }

        private static object Read(SqliteDataReader r, int i, Type type) =>
            type == typeof(decimal) ? r.GetDecimal(i) : type == typeof(int) ? r.GetInt32(i) :
            type == typeof(short) ? r.GetInt16(i) : type == typeof(byte) ? r.GetByte(i) :
            type == typeof(bool) ? r.GetBoolean(i) : type == typeof(long) ? r.GetInt64(i) :
            type == typeof(double) ? r.GetDouble(i) : type == typeof(float) ? r.GetFloat(i) :
            type == typeof(DateTime) ? r.GetDateTime(i) : r.GetString(i);

        private static readonly Regex DateText = new(@"^\d{4}-\d{2}-\d{2}( \d{2}:\d{2}(:\d{2}(\.\d{1,7})?)?)?$");

        private static bool Fits(Type type, List<object> values) => values.All(v =>
            type == typeof(string) ? v is string :
            type == typeof(DateTime) ? v is string s && DateText.IsMatch(s) :
            type == typeof(decimal) || type == typeof(double) || type == typeof(float) ? v is long or double :
            v is long);

        /// <summary>
        /// When no fitting declared type is found, any number is typed decimal and a column with no
        /// non-null value becomes string, unlike SQL Server, which types expressions by T-SQL
        /// rules, so COUNT(*) is int there.
        /// </summary>
        private static Type Guess(List<object> values) =>
            values.Any(v => v is byte[]) ? typeof(byte[]) :
            values.Any(v => v is string) ? values.All(v => v is string s && DateText.IsMatch(s)) ? typeof(DateTime) : typeof(string) :
            values.Count > 0 ? typeof(decimal) : typeof(string);
    }
}
