/*
 * Reads the Liechtenstein Life layout without an insured-person column, in code page 1252. After
 * dropping rows without a policy number, it sums every row of a policy into one entry. Errors
 * report policyholder name and amount.
 */
namespace CaldeNex;

public class LiechtensteinLife0819 : ProvImporto
{
    public LiechtensteinLife0819(string Importdatei) : base(Importdatei, "Liechtenstein Life 08/2019 Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
    {        
        FelderMapping = new System.Collections.Generic.Dictionary<string, string>
        {
            {"FV", "PoliceNr"},
            {"Beginn", "Beginn"},
            {"Kaufpreis", "Netto"},
            {"VN Name", "VN_Name"},
            {"Art", "PROVART"}
        };
    }
    protected override void Normalize(System.Data.DataTable dt)
    {
        base.Normalize(dt);
        dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
    }
    protected override System.Collections.Generic.IEnumerable<MyGroupedData> GetGroupedData()
    {
        // The key holds only PoliceNr, so commission type and names do not split groups. For
        // example, rows of 50 and 30 for one policy give Netto 80.
        return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"] })
            .Select(g => new MyGroupedData() { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
    }
    public override string GetFehlerHeader()
    {
        return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
    }

    public override void Fehler(string Nachricht, System.Data.DataRow r)
    {
        // Missing values become empty strings so the error line keeps its column count.
        var vn = r.Get("VN_Name","");
        var pr = r.Get("Netto", "");
        Fehler($"{Nachricht};{vn};{pr}");
    }
}
