/*
 * Reads an Alte Leipziger commission file in code page 1252 through the shared ProvImporto
 * pipeline and maps its columns to internal names. Rows without a policy number are dropped. The
 * remaining rows are grouped by policy, commission type, due date and valuation sum.
 */
namespace CaldeNex;

public class AlteLeipziger : ProvImporto
{
    public AlteLeipziger(string Importdatei) : base(Importdatei, "Alte Leipziger Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
    {        
        FelderMapping = new System.Collections.Generic.Dictionary<string, string>
        {
            {"Vertrags-Nr.", "PoliceNr"},
            {"Erläuterungen", "PROVART"},
            {"Änderungsdatum", "Faelligkeit"},
            {"Vergütung", "Netto"},
            {"VN-Name", "VN_Name"},
            {"Bewertungssumme (BWS)", "Wertungssumme"}
        };
    }

    /// <summary>
    /// Appends policyholder name and amount to the message, in the order GetFehlerHeader lists
    /// them.
    /// </summary>
    public override void Fehler(string Nachricht, System.Data.DataRow r)
    {
        var vn = r.Get("VN_Name","");
        var pr = r.Get("Netto", "");
        Fehler($"{Nachricht};{vn};{pr}");
    }
    public override string GetFehlerHeader()
    {
        return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
    }
    protected override void Normalize(System.Data.DataTable dt)
    {
        // Rows whose PoliceNr is empty or DBNull are removed after the base normalization, because
        // DBNull.ToString() yields an empty string.
        base.Normalize(dt);
        dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
    }

    protected override System.Collections.Generic.IEnumerable<MyGroupedData> GetGroupedData()
    {
        // Rows sharing all four key values form one entry with summed Netto. For example, rows of
        // 100 and -20 for the same key give Netto 80.
        return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = r["PROVART"], Faelligkeit= r["Faelligkeit"], Wertungssumme = r["Wertungssumme"] })
            .Select(g => new MyGroupedData() { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
    }
}
