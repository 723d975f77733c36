/*
 * Configures the provision import for one insurer's 1252-encoded file by renaming its columns to
 * the shared names. It reports failed rows with the holder's name, first name and amount. It
 * overrides no normalization or grouping step of ProvImporto.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class BadenBadener : ProvImporto
    {
        public BadenBadener(string Importdatei) : base(Importdatei, "BadenBadener Import Prov-Daten", Encoding.GetEncoding(1252)) 
        {
            FelderMapping = new()
            {
                 {"Policennr","PoliceNr"},
                 {"Name VN","VN_Name"},
                 {"Vorname VN","VN_Vorname"},
                 {"Vertragsbeginn","Beginn"},
                 {"Zeitraum von","Faelligkeit"},
                 {"Abrechnungsbetrag","Netto"},
            };
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }
        /// <summary>
        /// Fields are written in the same order as the columns GetFehlerHeader appends, so the two
        /// must change together.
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
