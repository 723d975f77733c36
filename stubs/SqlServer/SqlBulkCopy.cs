// Stand-in for SQL Server's client and server together: bulk copy of a DataTable into a table of
// the SQLite database behind SqlConnection, as plain inserts in one step.
using System.Data;

namespace Microsoft.Data.SqlClient;

[Flags]
public enum SqlBulkCopyOptions
{
    Default = 0,
    CheckConstraints = 2,
    KeepNulls = 8,
    FireTriggers = 16
}

public sealed class SqlBulkCopyColumnMappingCollection
{
    internal readonly List<(object Source, object Destination)> Items = new();

    public void Add(string sourceColumn, string destinationColumn) => Items.Add((sourceColumn, destinationColumn));

    public void Add(int sourceColumnIndex, int destinationColumnIndex) => Items.Add((sourceColumnIndex, destinationColumnIndex));
}

/// <summary>
/// Copies the rows of a DataTable through the column mappings (by ordinal or name; with none, every
/// column by ordinal) inside the connection's open transaction, if any. SQLite always checks
/// constraints and keeps NULLs; it has no triggers here, so the options change nothing.
/// </summary>
public sealed class SqlBulkCopy : IDisposable
{
    private readonly SqlConnection connection;

    public SqlBulkCopy(SqlConnection connection) : this(connection, SqlBulkCopyOptions.Default, null) { }

    public SqlBulkCopy(SqlConnection connection, SqlBulkCopyOptions copyOptions, SqlTransaction? externalTransaction) =>
        this.connection = connection ?? throw new ArgumentNullException(nameof(connection));

    public string DestinationTableName { get; set; } = "";

    public int BulkCopyTimeout { get; set; } = 30;

    public SqlBulkCopyColumnMappingCollection ColumnMappings { get; } = new();

    public void WriteToServer(DataTable table)
    {
        string destination = TSql.TableName(DestinationTableName);
        List<string> columns = connection.Columns(destination);
        if (columns.Count == 0) throw new InvalidOperationException($"Cannot access destination table '{DestinationTableName}'.");
        var mappings = ColumnMappings.Items.Count > 0 ? ColumnMappings.Items
            : Enumerable.Range(0, table.Columns.Count).Select(i => (Source: (object)i, Destination: (object)i)).ToList();
        var sources = mappings.Select(m => m.Source is int i ? table.Columns[i] : table.Columns[(string)m.Source]
            ?? throw new InvalidOperationException($"The given ColumnMapping does not match up with any column in the source: {m.Source}")).ToList();
        var targets = mappings.Select(m => m.Destination is int i ? columns[i] : (string)m.Destination).ToList();
        connection.Insert(destination, targets, table.Rows.Cast<DataRow>().Select(r => sources.Select(c => r[c]).ToArray()), BulkCopyTimeout);
    }

    public void Dispose() { }
}
