/*
 * Holds every row of the Direktvertraege table in memory, loaded once when the manager is built.
 * It answers lookups for the direct contract that applies to a staff member, company and date.
 * Unlike BavManager, it does not restrict the rows by the data manager's contract selection.
 */
using BJ.Chronos;
using BJ.DB;
using Alnolin.DBSpecial.Helper;
using System.Data;

namespace Alnolin.Abrechnung.Business;

public class Direktvertrag
{
    public decimal Mitarbeiter;

    public decimal Gesellschaft;

    public bool SP;

    public Zeitraum Zeitraum;

    public string Spartengruppe;

    public string Nummer;

    public Direktvertrag(decimal mitarbeiter, decimal gesellschaften, bool sp, DateTime beginn, DateTime ende, string spartengruppe, string nummer)
    {
        Mitarbeiter = mitarbeiter;
        Gesellschaft = gesellschaften;
        SP = sp;
        Zeitraum = new(beginn, ende);
        Spartengruppe = spartengruppe;
        Nummer = nummer;
    }
}

public class DirektvertraegeManager : BaseManager
{
    private List<Direktvertrag> Direktvertraege;

    public DirektvertraegeManager(DataManager dm) : base(dm)
    {
        Direktvertraege = LadeAlleDVs();
    }

    private static List<Direktvertrag> LadeAlleDVs()
    {
        List<Direktvertrag> result = new();

        // IsNull turns a missing SP into 0, so the short cast and the comparison with 1 read it as
        // false; the cast needs SP to arrive as a smallint.
        var sql = "SELECT Gesellschaften, Mitarbeiter, Beginn, Ende, IsNull(SP, 0) As SP, Spartengruppe, Mitarbeiternummer FROM Direktvertraege";

        DataTable data = null;

        using (var conn = ConnectionManager.GetConnection())
        {
            data = conn.Fill(sql);
        }

        foreach (DataRow row in data.Rows)
        {
            // ToString on a NULL column gives an empty string, so Trim never meets null and a
            // missing Spartengruppe or Mitarbeiternummer becomes "".
            result.Add(new Direktvertrag((decimal)row["Mitarbeiter"], (decimal)row["Gesellschaften"], (short)row["SP"] == 1, (DateTime)row["Beginn"], (DateTime)row["Ende"], row["Spartengruppe"].ToString()
                                                                                                                                                .Trim(), row["Mitarbeiternummer"].ToString().Trim()));
        }

        return result;
    }

    /// <summary>
    /// Returns the first match in the order the query delivered the rows, or null. SP true demands
    /// an SP contract, while false accepts either kind. Nummer matches as a substring, so "12"
    /// finds "A12B". Spartengruppe matches case-insensitively, or a contract whose group is "alle"
    /// matches any. A null or empty filter is ignored.
    /// </summary>
    public Direktvertrag this[decimal Mitarbeiter, decimal Gesellschaft, bool SP, DateTime Stichtag, string Nummer = null, string Spartengruppe = null]
    {
        get { return Direktvertraege.FirstOrDefault(dv => dv.Mitarbeiter == Mitarbeiter && dv.Gesellschaft == Gesellschaft && (!SP || dv.SP) && dv.Zeitraum.Contains(Stichtag) && (string.IsNullOrEmpty(Nummer) || dv.Nummer.Contains(Nummer)) && (string.IsNullOrEmpty(Spartengruppe) || dv.Spartengruppe.Equals(Spartengruppe, StringComparison.InvariantCultureIgnoreCase) || dv.Spartengruppe.Equals("alle", StringComparison.InvariantCultureIgnoreCase))); }
    }
}
