/*
 * Reads every row of Mandanten and keeps two account IDs per client as Pauschalkonten, keyed by
 * client ID. The accounts are built once in the constructor and looked up later by the indexer.
 */
using BJ.DB;
using Alnolin.DBSpecial.Helper;
using System.Data;

namespace Alnolin.Abrechnung.Business;

public class Pauschalkonten
{
    public decimal Mandant;

    public decimal Gutschriftskonto;

    public decimal Belastungskonto;

    public Pauschalkonten(decimal mandant, decimal gutschriftskonto, decimal belastungskonto)
    {
        Mandant = mandant;
        Gutschriftskonto = gutschriftskonto;
        Belastungskonto = belastungskonto;
    }
}

public class PauschalManager : BaseManager
{
    private Dictionary<decimal, Pauschalkonten> Pauschalkonten;

    public PauschalManager(DataManager dm) : base(dm)
    {
        Pauschalkonten = LoadPauschalprovision();
    }

    private Dictionary<decimal, Pauschalkonten> LoadPauschalprovision()
    {
        Dictionary<decimal, Pauschalkonten> result = new();

        // Missing accounts come back as -1 so the decimal casts below never meet DBNull; callers
        // must read -1 as no account.
        var sql = "SELECT IsNull(Vertriebskonto, -1) As Vertriebskonto, IsNull(Pauschempfaenger, -1) As Pauschempfaenger, ID FROM Mandanten";

        DataTable data;

        using (var conn = ConnectionManager.GetConnection())
        {
            data = conn.Fill(sql);
        }

        foreach (DataRow row in data.Rows)
        {
            // Pauschempfaenger becomes the credit account and Vertriebskonto the debit account.
            Pauschalkonten p = new((decimal)row["ID"], (decimal)row["Pauschempfaenger"], (decimal)row["Vertriebskonto"]);
            // Keyed by Mandanten.ID, so a repeated ID would make Add throw.
            result.Add(p.Mandant, p);
        }

        return result;
    }

    public Pauschalkonten? this[decimal Mandant] => Pauschalkonten.NullDef(Mandant);
}
