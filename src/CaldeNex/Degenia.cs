/*
 * Reads a Degenia commission file in code page 1252 and maps customer surname and first name
 * alongside the usual fields. Grouping and normalization stay as ProvImporto defines them. Only
 * the error output is customised here.
 */
namespace CaldeNex;

public class Degenia : ProvImporto
{
    public Degenia(string Importdatei) : base(Importdatei, "Degenia Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
    {
        FelderMapping = new System.Collections.Generic.Dictionary<string, string>
        {
            {"vertragsnummer", "PoliceNr"},
            {"buchungstext1", "PROVART"},
            {"abrechnungszeitraum_von", "Faelligkeit"},
            { "provision_betrag", "Netto" },
            {"vertragsbeginn", "Beginn"},
            {"kunde_name", "VN_Name"},
            {"kunde_vorname", "VN_Vorname"}
        };
    }
    public override void Fehler(string Nachricht, System.Data.DataRow r)
    {
        // Each value falls back to an empty string, so a row lacking these columns still yields a
        // line with the same column count as the header.
        var vn = r.Get("VN_Name", "");
        var vn2 = r.Get("VN_Vorname", "");
        var pr = r.Get("Netto", "");
        Fehler($"{Nachricht};{vn};{vn2};{pr}");
    }
    public override string GetFehlerHeader()
    {
        return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
    }
}
