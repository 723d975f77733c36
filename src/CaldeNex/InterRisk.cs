/*
 * Imports InterRisk provision data from a 1252-encoded file, renaming its columns to the shared
 * names and reporting failed rows with holder name, first name and amount. It overrides BafinNr to
 * null and leaves every normalization and grouping step to ProvImporto.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class InterRisk : ProvImporto
    {
        public override string? BafinNr => null;

        public InterRisk(string Importdatei) : base(Importdatei, "InterRisk Import Prov-Daten", Encoding.GetEncoding(1252)) 
        {
            FelderMapping = new()
            {
                 {"Abrechnungsdatum","Faelligkeit"},
                 {"Vertragsnummer","PoliceNr"},
                 {"Name VN","VN_Name"},
                 {"Vorname VN","VN_Vorname"},
                 {"Zeitraum Erhebung von","Beginn"},
                 {"Provisionsbetrag","Netto"},
                 {"Buchungsvermerk","PROVART"},
            };
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }
        /// <summary>
        /// The fields here must stay in the same order as the columns GetFehlerHeader appends.
        /// </summary>
        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN_Name = r.Get<string>("VN_Name", "");
            var VN_Vorname = r.Get<string>("VN_Vorname", "");
            var Betrag = r.Get<string>("Netto", "");

            Fehler($"{Nachricht};{VN_Name};{VN_Vorname};{Betrag}");
        }
    }
}
