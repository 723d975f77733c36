/*
 * Loads the requested staff members, plus the Kleinunternehmer periods of every staff member.
 * Callers can then fetch a member by ID and test that status on a given date.
 */
using BJ.Chronos;
using BJ.DB;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business;

public class MitarbeiterManager : BaseManager
{
    private List<Mitarbeiter> Mitarbeiter;

    private Dictionary<decimal, List<Zeitraum>> Kleinunternehmer;

    public MitarbeiterManager(DataManager dm, params decimal[] IDs) : base(dm)
    {
        Mitarbeiter = Alnolin.DBSpecial.Helper.Mitarbeiter.Load(IDs);

        // LEAD runs before the Kleinunternehmer = 1 filter below, so each flagged row's period
        // ends at the same person's next row whatever its flag, or now for the latest; e.g. flag 1
        // from 2020-01-01 then 0 from 2022-01-01 gives 2020-01-01 to 2022-01-01.
        var sql = "SELECT Mitarbeiter, Seit, LEAD(Seit, 1, GETDATE()) OVER (PARTITION BY Mitarbeiter ORDER BY Seit) AS NaechstesSeit, Kleinunternehmer FROM Kleinunternehmer";

        using var conn = ConnectionManager.GetConnection();
        var data = conn.Fill(sql);

        var rows = data.Select("Kleinunternehmer = 1");

        Kleinunternehmer = new();

        for (int i = 0; i < rows.Length; i++)
        {
            var row = rows[i];
            var ma = row.fd("Mitarbeiter");
            var seit = row.ft("Seit");
            var bis = row.ft("NaechstesSeit");

            var z = new Zeitraum(seit, bis);

            if (!Kleinunternehmer.ContainsKey(ma))
            {
                Kleinunternehmer[ma] = new();
            }

            Kleinunternehmer[ma].Add(z);
        }
    }

    /// <summary>
    /// Linear search; null when the ID was not among those loaded.
    /// </summary>
    public Mitarbeiter? this[decimal ID] => Mitarbeiter.FirstOrDefault(m => m.MitarbeiterID == ID);

    public bool IsKleinunternehmer(decimal MitarbeiterID, DateTime Stichtag)
    {
        // False for members without any flagged period.
        return Kleinunternehmer.ContainsKey(MitarbeiterID) && Kleinunternehmer[MitarbeiterID].Any(z => z.Contains(Stichtag));
    }
}
