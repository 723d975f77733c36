// Stand-in for SQL Server's client and server together: a transaction on the SQLite database
// behind SqlConnection. SqliteTransaction can't be subclassed, so this wraps one.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlTransaction : DbTransaction
{
    private readonly SqlConnection connection;
    private readonly SqliteTransaction transaction;

    internal SqlTransaction(SqlConnection connection, SqliteTransaction transaction)
    {
        this.connection = connection;
        this.transaction = transaction;
    }

    public new SqlConnection? Connection => transaction.Connection is null ? null : connection;

    protected override DbConnection? DbConnection => Connection;

    public override IsolationLevel IsolationLevel => transaction.IsolationLevel;

    public override void Commit() => transaction.Commit();

    public override void Rollback() => transaction.Rollback();

    protected override void Dispose(bool disposing)
    {
        if (disposing) transaction.Dispose();
        base.Dispose(disposing);
    }
}
