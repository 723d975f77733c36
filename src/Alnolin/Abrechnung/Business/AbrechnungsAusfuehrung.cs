/*
 * Guards a processing run with two locks: an in-process semaphore that admits one holder, and a
 * session-owned SQL Server application lock on a fixed resource name that excludes other sessions.
 * TryEnter takes both without waiting and returns a disposable whose Dispose releases the SQL
 * lock, then the semaphore.
 */
using System.Data.Common;
using System.Data;

namespace Alnolin.Abrechnung.Business;

public static class AbrechnungsAusfuehrung
{
  private const string Ressource = "Abrechnung.Service:Datenverarbeitung";
  private static readonly SemaphoreSlim Prozess = new(1, 1);

  public static IDisposable? TryEnter(DbConnection connection)
  {
    var sperre = new Sperre(connection);
    // Wait(0) does not block, so a busy semaphore yields null without touching SQL.
    if (!Prozess.Wait(0)) return null;
    try
    {
      using var befehl = Befehl(connection, "DECLARE @Ergebnis int; EXEC @Ergebnis=sys.sp_getapplock @Resource=@Ressource, @LockMode='Exclusive', @LockOwner='Session', @LockTimeout=0; SELECT @Ergebnis;");
      // Set before executing so that if ExecuteScalar throws, Dispose still checks APPLOCK_MODE
      // and releases a lock that may have been granted.
      sperre.SqlFreigeben = true;
      var ergebnis = Convert.ToInt32(befehl.ExecuteScalar());
      if (ergebnis < 0) sperre.SqlFreigeben = false;
      // With LockTimeout=0, -1 means another session holds the lock, so Dispose only releases the
      // semaphore here.
      if (ergebnis == -1) { sperre.Dispose(); return null; }
      if (ergebnis < 0) throw new InvalidOperationException($"Die SQL-Ausführungssperre konnte nicht angefordert werden ({ergebnis}).");
      return sperre;
    }
    catch (Exception ausfuehrung)
    {
      try { sperre.Dispose(); }
      catch (Exception freigabe) { throw new AggregateException("Ausführungssperre und anschließende Freigabe sind fehlgeschlagen.", ausfuehrung, freigabe); }
      throw;
    }
  }

  private static DbCommand Befehl(DbConnection connection, string sql)
  {
    var command = connection.CreateCommand();
    try
    {
      command.CommandText = sql;
      var parameter = command.CreateParameter();
      parameter.ParameterName = "@Ressource";
      parameter.DbType = DbType.String;
      parameter.Size = 255;
      parameter.Value = Ressource;
      command.Parameters.Add(parameter);
      return command;
    }
    catch { command.Dispose(); throw; }
  }

  private sealed class Sperre(DbConnection connection) : IDisposable
  {
    private DbConnection? connection = connection;
    internal bool SqlFreigeben;
    public void Dispose()
    {
      // Swapping in null makes Dispose act once, so a second call returns early and never releases
      // the semaphore twice.
      var verbindung = Interlocked.Exchange(ref connection, null);
      if (verbindung is null) return;
      try
      {
        if (SqlFreigeben && verbindung.State == ConnectionState.Open)
        {
          using var befehl = Befehl(verbindung, "DECLARE @Ergebnis int=0; IF APPLOCK_MODE('public', @Ressource, 'Session') <> 'NoLock' EXEC @Ergebnis=sys.sp_releaseapplock @Resource=@Ressource, @LockOwner='Session'; SELECT @Ergebnis;");
          var ergebnis = Convert.ToInt32(befehl.ExecuteScalar());
          if (ergebnis < 0) throw new InvalidOperationException($"Die SQL-Ausführungssperre konnte nicht freigegeben werden ({ergebnis}).");
        }
      }
      finally { Prozess.Release(); }
    }
  }
}
