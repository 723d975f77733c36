/*
 * Imports Nürnberger provision data from a 1252-encoded file with BafinNr 5686. Normalize drops
 * rows without a policy number. NormalizeProv then folds the DYNAMIK value into PROVART, strips
 * leading zeros from Krankenversicherung policy numbers and flips the sign of every amount. Failed
 * rows are reported with holder name, first name and amount.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class Nuernberger : ProvImporto
    {
        public override string? BafinNr => "5686";
        public Nuernberger(string Importdatei) : base(Importdatei, "Nuernberger Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new()
            {

                 {"SPARTE","Sparte"},
                 {"VSNR","PoliceNr"},
                 {"VN_NAME","VN_Name"},
                 {"VN_VORNAME","VN_Vorname"},
                 {"VERTRAGSBEGINN","Beginn"},
                 {"HAUPTFAELLIGKEIT","Faelligkeit"},
                 {"PROVISIONSART","PROVART"},
                 {"TEILPROVISION","Netto"},
                 {"DYNAMIK","DYNAMIK"},
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            dt.RemoveRows((r) => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }
        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);

            foreach (DataRow r in dt.Rows)
            {
                // For example PROVART "AP" with DYNAMIK "D" becomes "AP D", while with an empty
                // DYNAMIK it stays "AP".
                r["PROVART"] = $"{r["PROVART"]} {r["DYNAMIK"]}".Trim();
                // This is an exact, case-sensitive match on the Sparte text.
                if (r["Sparte"].Equals("Krankenversicherung"))
                {
                    r["PoliceNr"] = r["PoliceNr"].ToString().TrimStart(['0']);
                }

                // For example 12.50 becomes -12.50. The value is overwritten in place, so running
                // this step twice would restore the original sign.
                r["Netto"] = r.Get<decimal>("Netto", decimal.Zero) * -1;


            }


        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }
        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN_Name = r.Get<string>("VN_Name", "");
            var VN_Vorname = r.Get<string>("VN_Vorname", "");
            var Betrag = r.Get<string>("Netto", "");

            Fehler($"{Nachricht};{VN_Name};{VN_Vorname};{Betrag}");
        }
    }
}
