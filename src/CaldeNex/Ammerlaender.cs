/*
 * Reads an Ammerländer commission file in code page 1252 and maps four columns to internal names
 * for the shared ProvImporto pipeline.
 */
namespace CaldeNex;

public class Ammerlaender : ProvImporto
{
    public Ammerlaender(string Importdatei) : base(Importdatei, "Ammerländer Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
    {        
        FelderMapping = new System.Collections.Generic.Dictionary<string, string>
        {
            {"POLICEN_NR", "PoliceNr"},
            {"GESCHAEFTSVORFALL", "PROVART"},
            {"VON", "Faelligkeit"},
            {"BETRAG", "Netto"}
        };
    }

    protected override System.Collections.Generic.IEnumerable<MyGroupedData> GetGroupedData()
    {
        // Groups only by policy and due date, so different GESCHAEFTSVORFALL values on the same
        // date are summed into one Netto.
        return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], Faelligkeit = r["Faelligkeit"] })
            .Select(g => new MyGroupedData() { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
    }
}
