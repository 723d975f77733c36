/*
 * Maps an Inter commission file onto the common field names and adds policyholder, insured person
 * and amount to error lines. Reading, normalizing and grouping come unchanged from ProvImporto,
 * since no grouping override exists here.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class Inter : ProvImporto
    {
        public Inter(string Importdatei) : base(Importdatei, "Inter Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>()
            {
                { "ABR_ZT_VON", "Faelligkeit" },
                { "GESCHAEFTSFALL", "PROVART" },
                { "VERTRAGSNR", "PoliceNr" },
                { "VN_NAME", "VN_Name" },
                { "VP_NAME", "VP_Name" },
                { "BEG_AEDAT", "Beginn" },
                { "VERGUETUNG", "Netto" },
            };
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string vp = r.Get("VP_Name", "");
            string betrag = r.Get("Netto", "");

            // The order matches the three columns GetFehlerHeader appends.
            Fehler($"{Nachricht};{vn};{vp};{betrag}");
        }
    }
}
