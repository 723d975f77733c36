/*
 * Reads an NV commission file in code page 1252, mapping the VON column to Beginn. Everything else
 * is left to ProvImporto.
 */
namespace CaldeNex;

public class NV : ProvImporto
{
    public NV(string Importdatei) : base(Importdatei, "NV Import Prov-Daten", System.Text.Encoding.GetEncoding(1252))
    {
        FelderMapping = new System.Collections.Generic.Dictionary<string, string>
        {
            {"POLICEN_NR", "PoliceNr"},
            {"ART", "PROVART"},
            {"FAELLIGKEIT", "Faelligkeit"},
            {"PROVISION", "Netto"},
            {"VON", "Beginn"},
        };
    }
}
