/*
 * Works out one status per customer ID from that customer's recent conversation protocols,
 * advisory appointments and consultations, and the document-system entries linked to them. Lade
 * removes duplicate IDs, sets each ID to GPStatus.Offen and runs the query built by Sql with a
 * 24-month window. Each row the query returns then overwrites that customer's default. Customers
 * with no record inside the window get no row and keep Offen.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using BJ.Collections;
using BJ.DB;
using Alnolin.DBSpecial.Helper.Kunde;

namespace Alnolin.Abrechnung.Business;

internal static class AuftragsGespraechsprotokolle
{
    internal static Dictionary<decimal, GPStatus> Lade(DbConnection connection, IEnumerable<decimal> kundenIDs)
    {
        // Distinct is needed because ToDictionary throws on a duplicate key.
        decimal[] ids = kundenIDs.Distinct().ToArray();
        var states = ids.ToDictionary(id => id, _ => GPStatus.Offen);
        // With no IDs the query would contain an empty IN list, so the defaults are returned
        // without querying.
        if (ids.Length == 0)
            return states;

        using DataTable daten = connection.Fill(Sql(ids), ["@Alter", 24, "@MinDatum", MinDokumentdatum]);
        foreach (DataRow row in daten.Rows)
            states[(decimal)row["Kunde"]] = (GPStatus)Convert.ToInt32(row["Status"]);
        return states;
    }

    internal static DateTime MinDokumentdatum => SqlDateTime.MinValue.Value;

    /// <summary>
    /// Each protocol, appointment and appointment's consultation becomes one row with a document
    /// flag and a signature flag. A pointer at or below zero matches any relation of that kind. The
    /// grouped result is 1 when no row has a document, 3 when any row is signed, and 2 otherwise.
    /// For example, one protocol with an unsigned document and one without any document gives
    /// MAX(Dokument)=1 and MAX(Signiert)=0, so status 2. A consultation with several appointments
    /// repeats, but MAX ignores repeats.
    /// </summary>
    internal static string Sql(decimal[] ids) => $$"""

WITH Protokolle AS (
  SELECT Kunden AS Kunde, ID AS Pointer, 'Gesprächsprotokoll' AS Dokumentrelation, 'Gespraechsprotokoll' AS Signaturrelation
  FROM Gespraechsprotokoll WHERE Kunden IN ({{ids.Concatenate(",")}}) AND DATEDIFF(m, Datum, GETDATE()) <= @Alter
  UNION ALL
  SELECT b.Kunde, t.ID, 'BER_Termin', 'BER_Termin'
  FROM BER_Termin t JOIN BER_Beratung b ON b.ID=t.Beratung
  WHERE b.Kunde IN ({{ids.Concatenate(",")}}) AND DATEDIFF(m, t.Zeit, GETDATE()) <= @Alter
  UNION ALL
  SELECT b.Kunde, b.ID, 'BER_Beratung', 'BER_Beratung'
  FROM BER_Termin t JOIN BER_Beratung b ON b.ID=t.Beratung
  WHERE b.Kunde IN ({{ids.Concatenate(",")}}) AND DATEDIFF(m, t.Zeit, GETDATE()) <= @Alter
), Statuswerte AS (
  SELECT p.Kunde,
    CASE WHEN p.Pointer<=0 THEN
      CASE WHEN EXISTS (SELECT 1 FROM DMS_Relation r WHERE r.Relation=p.Dokumentrelation AND r.Erstellt > @MinDatum) THEN 1 ELSE 0 END
    ELSE
      CASE WHEN EXISTS (SELECT 1 FROM DMS_Relation r WHERE r.Relation=p.Dokumentrelation AND r.Pointer=p.Pointer AND r.Erstellt > @MinDatum) THEN 1 ELSE 0 END
    END AS Dokument,
    CASE WHEN EXISTS (SELECT 1 FROM DMS_Relation r JOIN DMS_Dokument d ON d.ID=r.Dokument WHERE r.Relation=p.Signaturrelation AND r.Pointer=p.Pointer AND d.Signiert>0) THEN 1 ELSE 0 END AS Signiert
  FROM Protokolle p
)
SELECT Kunde, CASE WHEN MAX(Dokument)=0 THEN 1 WHEN MAX(Signiert)=1 THEN 3 ELSE 2 END AS Status FROM Statuswerte GROUP BY Kunde
""";
}
