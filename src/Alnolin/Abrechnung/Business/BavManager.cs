/*
 * Loads, once at construction, the bAV data of the contracts that the data manager selects, and
 * serves it by contract ID. For each contract the query returns the financing field and two
 * advisor IDs. The first advisor is found through the contract's person. The second is found
 * through the insured person of the linked VersLV policy. BetreuerIDs flattens both advisor IDs
 * across all loaded contracts.
 */
using BJ.DB;
using Alnolin.DBSpecial.Helper;
using System.Data;

namespace Alnolin.Abrechnung.Business;

public class BavManager : BaseManager
{
    private Dictionary<decimal, BavVertragsdaten> Vertraege { get; set; }

    /// <summary>
    /// Yields each non-null advisor ID once across all contracts; e.g. contracts with advisors (5,
    /// 7) and (5, null) give 5 and 7.
    /// </summary>
    public IEnumerable<decimal> BetreuerIDs => Vertraege.Values
                                                        .SelectMany(v => new[] { v.ArbeitgeberBetreuer, v.ArbeitnehmerBetreuer })
                                                        .Where(id => id.HasValue)
                                                        .Select(id => id!.Value)
                                                        .Distinct();

    public BavManager(DataManager dm) : base(dm)
    {
        Vertraege = LoadVertraege();
    }

    private Dictionary<decimal, BavVertragsdaten> LoadVertraege()
    {
        // Each advisor subquery takes the Mitarbeiter of a customer linked to the person,
        // preferring a customer whose own Person is that person and then the lowest customer ID;
        // with no linked customer it yields NULL, read below as a null decimal. Only VersLV rows
        // with LV_Foerderungsart 'bav' are joined.
        var sql = @"SELECT v.ID AS VertragsID,
       b.BAV_Finanzierungdurch,
       (SELECT TOP 1 k.Mitarbeiter
        FROM KundenPersonen kp
                 INNER JOIN Kunden k ON k.ID=kp.KundenID
        WHERE kp.PersonID=v.Person
        ORDER BY CASE WHEN k.Person=v.Person THEN 0 ELSE 1 END, k.ID) AS ArbeitgeberBetreuer,
       (SELECT TOP 1 k.Mitarbeiter
        FROM KundenPersonen kp
                 INNER JOIN Kunden k ON k.ID=kp.KundenID
        WHERE kp.PersonID=lv.LV_VersPerson
        ORDER BY CASE WHEN k.Person=lv.LV_VersPerson THEN 0 ELSE 1 END, k.ID) AS ArbeitnehmerBetreuer
FROM bAV b
         INNER JOIN Vertraege v ON v.ID=b.BAV_VPRef
         INNER JOIN VersLV lv ON lv.LV_PoliceRef=v.ID
         WHERE v.ID IN (" + dm.SelectVidsSql + ") AND lv.LV_Foerderungsart='bav'";

        using var conn = ConnectionManager.GetConnection();

        // Keyed by contract ID; a contract joined to more than one matching VersLV row gives a
        // duplicate key, which ToDictionary rejects with an exception.
        return conn.Fill(sql).AsEnumerable().ToDictionary(r => r.Field<decimal>("VertragsID"), r => new BavVertragsdaten(
                                                                                                                        r.Field<string>("BAV_Finanzierungdurch"),
                                                                                                                        r.Field<decimal?>("ArbeitgeberBetreuer"),
                                                                                                                        r.Field<decimal?>("ArbeitnehmerBetreuer")
                                                                                                                  ));
    }

    /// <summary>
    /// Looks up through NullDef rather than the dictionary indexer.
    /// </summary>
    public BavVertragsdaten this[decimal VertragsID] => Vertraege.NullDef(VertragsID);
}
