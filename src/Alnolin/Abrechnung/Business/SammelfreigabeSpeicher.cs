/*
 * Writes Freigabe objects into Provisionseingang within one serializable transaction. The
 * overloads lead into the last one, where SqlBulkCopy is the default way to transfer rows. A
 * caller can pass its own transfer action and a hook that runs before commit with the assigned
 * IDs. IDs are reserved by raising the counter row in tabellen by the batch size. The objects
 * receive their ID and Username only after the commit succeeds.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;

namespace Alnolin.Abrechnung.Business;

internal static class SammelfreigabeSpeicher
{
    internal const int UebertragungsTimeout = 600;
    /// <summary>
    /// Without these options, a bulk copy skips constraint checks and triggers, and it replaces
    /// NULLs with column defaults.
    /// </summary>
    internal const SqlBulkCopyOptions BulkOptionen =
        SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.KeepNulls | SqlBulkCopyOptions.FireTriggers;

    internal static void Speichern(DbConnection connection, IReadOnlyList<Freigabe> freigaben, string username) =>
        Speichern(connection, freigaben, username, vorCommit: null);

    internal static void Speichern(DbConnection connection, IReadOnlyList<Freigabe> freigaben,
                                   string username,
                                   Action<DbConnection, DbTransaction, IReadOnlyDictionary<Freigabe, decimal>>? vorCommit) =>
        Speichern(connection, freigaben, username,
                  (daten, transaction) =>
                  {
                      // The casts require SqlClient connection and transaction objects. Columns
                      // are mapped by name, so the table's column order does not matter.
                      using var bulk = new SqlBulkCopy((SqlConnection)connection, BulkOptionen,
                                                      (SqlTransaction)transaction)
                      {
                          DestinationTableName = "Provisionseingang",
                          BulkCopyTimeout = UebertragungsTimeout
                      };
                      foreach (DataColumn spalte in daten.Columns)
                          bulk.ColumnMappings.Add(spalte.ColumnName, spalte.ColumnName);
                      bulk.WriteToServer(daten);
                  }, vorCommit);

    internal static void Speichern(DbConnection connection, IReadOnlyList<Freigabe> freigaben,
                                   string username, Action<DataTable, DbTransaction> uebertrage) =>
        Speichern(connection, freigaben, username, uebertrage, null);

    internal static void Speichern(DbConnection connection, IReadOnlyList<Freigabe> freigaben,
                                   string username, Action<DataTable, DbTransaction> uebertrage,
                                   Action<DbConnection, DbTransaction, IReadOnlyDictionary<Freigabe, decimal>>? vorCommit)
    {
        // Releases whose two team amounts are both zero are not written.
        var gespeicherteFreigaben = freigaben.Where(f => f.Team1Betrag != 0 || f.Team2Betrag != 0).ToArray();
        // With a hook present, a transaction is still opened when there are no rows, and the hook
        // gets an empty dictionary.
        if (gespeicherteFreigaben.Length == 0 && vorCommit is null)
            return;

        using DataTable daten = ErstelleDaten(gespeicherteFreigaben, username);
        var ids = new Dictionary<Freigabe, decimal>();
        using DbTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        if (gespeicherteFreigaben.Length > 0)
        {
            using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // OUTPUT deleted.maxid returns the value before the increment. For example, with maxid
            // 500 and 3 rows the counter becomes 503, startID is 500, and the IDs are 501 to 503.
            command.CommandText = "UPDATE tabellen SET maxid=maxid+@Anzahl OUTPUT deleted.maxid " +
                                  "WHERE name='Provisionseingang'";
            command.CommandTimeout = UebertragungsTimeout;
            DbParameter anzahl = command.CreateParameter();
            anzahl.ParameterName = "@Anzahl";
            anzahl.DbType = DbType.Int32;
            anzahl.Value = gespeicherteFreigaben.Length;
            command.Parameters.Add(anzahl);
            // If no counter row named Provisionseingang exists, the scalar is null and the
            // unboxing throws.
            decimal startID = (decimal)command.ExecuteScalar()!;
            for (int i = 0; i < gespeicherteFreigaben.Length; i++)
            {
                decimal id = startID + i + 1;
                // Row i matches release i, because ErstelleDaten adds exactly one row per release
                // in the same order.
                daten.Rows[i]["ID"] = id;
                ids.Add(gespeicherteFreigaben[i], id);
            }

            uebertrage(daten, transaction);
        }

        // The hook runs inside the transaction. If it or the transfer throws, Commit is not
        // reached, and disposing the transaction rolls back both the rows and the ID reservation.
        vorCommit?.Invoke(connection, transaction, ids);
        transaction.Commit();
        // Objects are updated only after commit, so a failed save leaves their ID and Username as
        // they were.
        foreach (var e in ids)
        {
            e.Key.ID = e.Value;
            e.Key.Username = username;
        }
    }

    /// <summary>
    /// The column list and the value array below must stay in the same order, because rows are
    /// added by position. ID is left null and filled in later by Speichern.
    /// </summary>
    internal static DataTable ErstelleDaten(IReadOnlyList<Freigabe> freigaben, string username)
    {
        var daten = new DataTable();
        foreach (string spalte in new[]
        {
            "ID", "Vertraege", "Art", "StornierteID", "Sollbetrag", "Istbetrag", "Team1", "Team2",
            "Override", "Faelligkeit", "Freigabedatum", "Abrechdatum", "Stornoprozente", "Username",
            "Abrechnungsnummer", "Mandanten", "Einheiten", "Auftrag"
        })
        {
            // Art and Username are strings, the three date columns are DateTime, and every other
            // column is decimal.
            DataColumn column = daten.Columns.Add(spalte, spalte == "Art" || spalte == "Username" ? typeof(string) :
                                                         spalte == "Faelligkeit" || spalte == "Freigabedatum" ||
                                                         spalte == "Abrechdatum" ? typeof(DateTime) : typeof(decimal));
            // Unspecified mode passes date values through without any time-zone conversion.
            if (column.DataType == typeof(DateTime))
                column.DateTimeMode = DataSetDateTime.Unspecified;
        }

        foreach (Freigabe freigabe in freigaben)
        {
            object?[] werte =
            [
                null, freigabe.VertragsID, freigabe.Provisionsart, freigabe.StornoID, freigabe.SollBetrag,
                freigabe.IstBetrag, freigabe.Team1Betrag, freigabe.Team2Betrag, freigabe.Override,
                freigabe.Faelligkeit, freigabe.Freigabedatum, freigabe.Abrechnungsdatum,
                freigabe.Stornoprozente, username, freigabe.Abrechnungsnummer, freigabe.Abrechnungsmandant,
                freigabe.Einheiten, freigabe.Auftrag
            ];
            for (int i = 0; i < werte.Length; i++)
            {
                object? wert = werte[i];
                // Null, DateTime.MinValue and decimal.MinValue are all written as database NULL.
                if (wert == null || wert is DateTime zeit && zeit == DateTime.MinValue ||
                    wert is decimal n && n == decimal.MinValue)
                {
                    werte[i] = DBNull.Value;
                }
                else if (wert is decimal dezimal)
                {
                    // Stornoprozente is rounded to four places and amounts to two; other decimals
                    // such as IDs and numbers are rounded to whole values. For example, a
                    // Sollbetrag of 12.345 becomes 12.35.
                    werte[i] = Math.Round(dezimal, daten.Columns[i].ColumnName switch
                    {
                        "Stornoprozente" => 4,
                        "Sollbetrag" or "Istbetrag" or "Einheiten" or "Team1" or "Team2" or "Override" => 2,
                        _ => 0
                    }, MidpointRounding.AwayFromZero);
                }
            }

            daten.Rows.Add(werte);
        }

        return daten;
    }
}
