/*
 * Reads a KonzeptMarketing commission file in code page 1252. Before parsing, it strips one
 * leading line and five trailing lines from the source. Rows without a policy number are then
 * removed, and the rest are grouped per policy and commission type.
 */
namespace CaldeNex;

public class KonzeptMarketing : ProvImporto
{
    public KonzeptMarketing(string Importdatei) : base(Importdatei, "KonzeptMarketing Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
    {
        FelderMapping = new System.Collections.Generic.Dictionary<string, string>
        {
            {"VS-Nr", "PoliceNr"},
            {"Beginn", "Beginn"},
            {"Gesamt", "Netto"},
            {"Vers.-Nehmer", "VN_Name"},
            {"Abr.-Art", "PROVART"},
            {"Fällig", "Faelligkeit" }
        };
    }

    protected override void PrepareInput()
    {
        // Base preparation runs first, so these removals act on Source as base.PrepareInput leaves
        // it.
        base.PrepareInput();
        RemoveFirstRow(Source, Encoding);
        // Exactly five trailing rows are removed, one call each.
        for (int i = 0; i < 5; i++)
        {
            RemoveLastRow(Source, Encoding);
        }
    }

    protected override void Normalize(System.Data.DataTable dt)
    {
        base.Normalize(dt);
        // Drops rows whose PoliceNr is empty or DBNull.
        dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
    }

    protected override System.Collections.Generic.IEnumerable<MyGroupedData> GetGroupedData()
    {
        // The due date is not part of the key, so all rows of one policy and type are summed
        // together.
        return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = r["PROVART"] })
            .Select(g => new MyGroupedData() { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
    }
    public override string GetFehlerHeader()
    {
        return base.GetFehlerHeader() + ";Versicherungsnehmer";
    }

    public override void Fehler(string Nachricht, System.Data.DataRow r)
    {
        // Adds a single policyholder column, matching the one field added to the header.
        Fehler(Nachricht + ";" + r.Get("VN_Name", ""));
    }
}
