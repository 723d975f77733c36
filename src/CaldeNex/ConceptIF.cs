/*
 * Imports ConceptIF provision data from a 1252-encoded file whose headings mostly already match
 * the shared column names, so only the customer column gets a new name. Normalize just defers to
 * the base class, and failed rows are reported with the customer name and amount.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class ConceptIF : ProvImporto
    {
        public ConceptIF(string Importdatei) : base(Importdatei, "ConceptIF Import Prov-Daten", Encoding.GetEncoding(1252)) 
        {
            FelderMapping = new()
            {
                 {"PoliceNr","PoliceNr"},
                 {"Kunde","VN_Name"},
                 {"Faelligkeit","Faelligkeit"},
                 {"Beginn","Beginn"},
                 {"Netto","Netto"},
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }
        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get<string>("VN_Name", "");
            var Betrag = r.Get<string>("Netto", "");

            Fehler($"{Nachricht};{VN};{Betrag}");
        }
    }
}
