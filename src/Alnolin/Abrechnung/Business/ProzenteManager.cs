/*
 * Loads rate rows from Prozente, for the given clients or for all of them, and groups them by
 * client. Each row carries percentages, a storno reserve and a validity period. It also names the
 * staff member, product, level and line that it applies to. The indexer returns a client's whole
 * list, leaving the choice of the matching row to the caller. ProzenteLaden is static, so it can
 * also be called without building a manager.
 */
using BJ.Chronos;
using BJ.Collections;
using BJ.DB;
using Alnolin.DBSpecial.Helper;
using System.Data;

namespace Alnolin.Abrechnung.Business;

public class Prozente
{
    public decimal Prozent;

    public decimal BPProzent;

    public decimal Stornoreserve;

    public decimal Mitarbeiter;

    public decimal Produkt;

    public decimal Stufe;

    public decimal Mandant;

    public Zeitraum Zeitraum;

    public string Sparte;

    public string Formel;

    public string ProvArt;

    public bool Pauschal;

    public string Spartengruppe;

    public Prozente(decimal prozent, decimal bpProzent, decimal stornoreserve, decimal mitarbeiter, decimal produkt, decimal stufe, decimal mandant, DateTime beginn, DateTime ende, string sparte, string formel, string provArt, bool pauschal, string spartengruppe)
    {
        Prozent = prozent;
        BPProzent = bpProzent;
        Stornoreserve = stornoreserve;
        Mitarbeiter = mitarbeiter;
        Produkt = produkt;
        Stufe = stufe;
        Mandant = mandant;
        Zeitraum = new(beginn, ende);
        Sparte = sparte;
        Formel = formel;
        ProvArt = provArt;
        Pauschal = pauschal;
        Spartengruppe = spartengruppe;
    }
}

public class ProzenteManager : BaseManager
{
    private Dictionary<decimal, List<Prozente>> Prozente;

    public ProzenteManager(DataManager dm, params decimal[] Mandanten) : base(dm)
    {
        Prozente = ProzenteLaden(Mandanten);
    }

    public static Dictionary<decimal, List<Prozente>> ProzenteLaden(params decimal[] Mandanten)
    {
        Dictionary<decimal, List<Prozente>> result = new();

        // An empty client list makes '{0}' equal '' and loads rates for all clients; its IN list
        // then reads NULL, since SQL Server refuses an empty one. Otherwise the IDs are spliced
        // into the IN list. Missing staff member, product or level become -1.
        var sql = "SELECT Prozent, BPProzent, Stornoreserve, IsNull(Mitarbeiter, -1) As Mitarbeiter, IsNull(Produkt, -1) As Produkt, IsNull(Stufe, -1) As Stufe, GueltigAb, GueltigBis, Mandanten, Sparte, IsNull(Formel, '') As Formel, ProvArt, IsNull(Pauschal, 0) As Pauschal, Spartengruppe FROM Prozente WHERE ('{0}' = '' OR Mandanten IN ({1}))";

        DataTable data;

        using (var conn = ConnectionManager.GetConnection())
        {
            // E.g. clients 3 and 8 give "3,8", so the query ends in WHERE ('3,8' = '' OR Mandanten
            // IN (3,8)).
            string mandantenListe = Mandanten.Concatenate(",");
            data = conn.Fill(string.Format(sql, mandantenListe, mandantenListe == "" ? "NULL" : mandantenListe));
        }

        foreach (DataRow row in data.Rows)
        {
            // Rows are grouped by their client; a client without rate rows gets no key at all.
            var mand = (decimal)row["Mandanten"];

            if (!result.ContainsKey(mand))
            {
                result.Add(mand, new());
            }

            // Formel arrives as '' instead of NULL, and ToString turns a NULL Sparte, ProvArt or
            // Spartengruppe into ""; Pauschal is true only when the stored value is exactly 1, and
            // its cast needs the column to arrive as decimal.
            result[mand].Add(new((decimal)row["Prozent"], (decimal)row["BPProzent"], (decimal)row["Stornoreserve"], (decimal)row["Mitarbeiter"], (decimal)row["Produkt"], (decimal)row["Stufe"], (decimal)row["Mandanten"], (DateTime)row["GueltigAb"], (DateTime)row["GueltigBis"], row["Sparte"].ToString(), row["Formel"].ToString(), row["ProvArt"].ToString(), (decimal)row["Pauschal"] == 1, row["Spartengruppe"].ToString()));
        }

        return result;
    }

    /// <summary>
    /// Uses the dictionary indexer directly, so a client without rate rows, or one left out of the
    /// constructor's list, throws KeyNotFoundException instead of returning null.
    /// </summary>
    public List<Prozente> this[decimal Mandant] => Prozente[Mandant];
}
