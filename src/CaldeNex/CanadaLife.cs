/*
 * Imports Canada Life provision data from a 1252-encoded file. After the base normalization it
 * trims two cells by position and drops rows whose policy number is blank or only whitespace. It
 * then turns the compact date strings into DateTime values and the point-decimal amounts into
 * comma-decimal text. Failed rows carry the holder and insured-person names plus the amount.
 */
using System.Data;
using System.Text;
using BJ.DB;
using BJ.Sys;

namespace CaldeNex
{
    public class CanadaLife : ProvImporto
    {
        public CanadaLife(string Importdatei) : base(Importdatei, "Canada Life Import Prov-Daten", Encoding.GetEncoding(1252)) 
        {
            FelderMapping = new()
            {
                 {"VNR","PoliceNr"},
                 {"NAMEVN","VN_Name"},
                 {"VORNVN","VN_Vorname"},
                 {"NAMEVP","VP_Name"},
                 {"VORNVP","VP_Vorname"},
                 {"VBEGINN","Beginn"},
                 {"BUDAT","Faelligkeit"},
                 {"PROV","Netto"},
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Zelle 1 trimmen
            ReplaceTrim(dt, 1);

            //Zelle 24 trimmen
            ReplaceTrim(dt, 24);

            //Zeilen ohne SNR loeschen
            dt.RemoveRows((r) => "".Equals(r["PoliceNr"].ToString().Trim()));

            foreach (DataRow r in dt.Rows)
            {
                r["Faelligkeit"] = GetDatum(r["Faelligkeit"].ToString());
                r["Beginn"] = GetDatum(r["Beginn"].ToString());
                // Swaps the decimal point for a comma, e.g. "12.50" becomes "12,50".
                r["Netto"] = r["Netto"].ToString().Replace('.',',');
            }
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;VP_Name;VP_Vorname;Betrag";
        }
        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN_Name = r.Get<string>("VN_Name", "");
            var VN_Vorname = r.Get<string>("VN_Vorname", "");
            var VP_Name = r.Get<string>("VP_Name", "");
            var VP_Vorname = r.Get<string>("VP_Vorname", "");
            var Betrag = r.Get<string>("Netto", "");

            Fehler($"{Nachricht};{VN_Name};{VN_Vorname};{VP_Name};{VP_Vorname};{Betrag}");
        }

        /// <summary>
        /// Reads a date written as day, two-digit month and four-digit year with no separators: the
        /// last four characters are the year, the two before them the month, and what precedes them
        /// the day. For example "1052024" gives 1 May 2024 and "15052024" gives 15 May 2024.
        /// Strings shorter than seven characters yield 1 January 1900, and non-digit parts make
        /// Convert.ToInt16 throw.
        /// </summary>
        private DateTime GetDatum(string strDatum)
        {
            DateTime dat = new DateTime(1900, 1, 1);
            if (strDatum.Length >= 7)
            {
                string Day = strDatum.Replace(strDatum.Right(6), "");

                dat = new DateTime(Convert.ToInt16(StringEx.Right(strDatum, 4)), Convert.ToInt16(StringEx.Right(strDatum, 6).Substring(0, 2)), Convert.ToInt16(Day));
            }
            return dat;
        }
    }
}
