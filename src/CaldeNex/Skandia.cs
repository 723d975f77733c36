/*
 * Imports Skandia provision data from a 1252-encoded file, joining the provisionsart and gevo
 * columns into one PROVART value and dropping rows without a policy number. Failed rows list the
 * first name before the surname, matching the header it appends.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class Skandia : ProvImporto
    {
        public Skandia(string Importdatei) : base(Importdatei, "Skandia Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new()
            {
                 {"vers.-Nr.","PoliceNr"},
                 {"vn-vorname","VN_Vorname"},
                 {"vn-nachname","VN_Name"},
                 {"gutschrift/storno","Netto"},
                 {"ab_datum","Faelligkeit"},
                 {"faellig","Beginn"},
                 {"provisionsart","PROVART"},
                 {"gevo","PROVART2"},
            };
        }


        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            foreach (DataRow r in dt.Rows)
            {
                // This is plain concatenation with no separator, e.g. "AP" and "NG" give "APNG".
                // PROVART2 is a separate input column mapped from gevo.
                r["PROVART"] = r["PROVART"]?.ToString() + r["PROVART2"].ToString();
            }
            dt.RemoveRows((r) => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Vorname;VN_Name;Betrag";
        }
        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN_Vorname = r.Get<string>("VN_Vorname", "");
            var VN_Name = r.Get<string>("VN_Name", "");
            var Betrag = r.Get<string>("Netto", "");

            Fehler($"{Nachricht};{VN_Vorname};{VN_Name};{Betrag}");
        }
    }
}
