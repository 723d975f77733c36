/*
 * Reads a Liechtenstein Life commission file in code page 1252 and maps both policyholder and
 * insured-person names. Rows without a policy number are dropped. Rows are grouped per policy and
 * person pair, and errors report both names plus the amount.
 */
namespace CaldeNex;

public class LiechtensteinLife : ProvImporto
{
    public LiechtensteinLife(string Importdatei) : base(Importdatei, "Liechtenstein Life Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
    {        
        FelderMapping = new System.Collections.Generic.Dictionary<string, string>
        {
            {"FV", "PoliceNr"},
            {"Beginn", "Beginn"},
            {"Kaufpreis", "Netto"},
            {"VN Name", "VN_Name"},
            {"VP Name", "VP_Name"},
            {"Art", "PROVART"}
        };
    }
    protected override void Normalize(System.Data.DataTable dt)
    {
        base.Normalize(dt);
        // DBNull policy numbers also count as empty here, since their ToString() is an empty
        // string.
        dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
    }
    public override string GetFehlerHeader()
    {
        return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
    }

    public override void Fehler(string Nachricht, System.Data.DataRow r)
    {
        var vn = r.Get("VN_Name","");
        var vp = r.Get("VP_Name", "");
        var pr = r.Get("Netto", "");
        Fehler($"{Nachricht};{vn};{vp};{pr}");
    }

    protected override System.Collections.Generic.IEnumerable<MyGroupedData> GetGroupedData()
    {
        // A policy listed under two different VN or VP names yields two entries, each with its own
        // summed Netto.
        return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], VN = r["VN_Name"], VP = r["VP_Name"] })
            .Select(g => new MyGroupedData() { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
    }
}
