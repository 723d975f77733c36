/*
 * Imports HDI provision data from a 1252-encoded file that receives a synthetic heading line
 * before parsing, so columns are found by position. Normalize keeps only rows marked "K" that have
 * a policy number. It rewrites dashed policy numbers into a compact form and fills a missing due
 * date from the booking date. Failed rows are reported with holder name, first name and amount.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class HDI : ProvImporto
    {
        public HDI(string Importdatei) : base(Importdatei, "HDI Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new()
            {
                 {"InhaltK","InhaltK"},
                 {"VN_Name","VN_Name"},
                 {"VN_Vorname","VN_Vorname"},
                 {"PoliceNr","PoliceNr"},
                 {"Beginn","Beginn"},
                 {"Netto","Netto"},
                 {"Buchungsdatum","Buchungsdatum"},
                 {"Faelligkeit","Faelligkeit"},
                 {"PROVART","PROVART"},
            };
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }
        protected override void PrepareInput()
        {
            base.PrepareInput();

            // Each name stands at the semicolon position of its value in the data lines, and empty
            // slots are columns the mapping does not use. If a column moves in the file, its name
            // must move here too.
            var Zeile = "InhaltK;;PoliceNr;;;VN_Name;VN_Vorname;;;;;;;;;;;;;;Beginn;;;;;;;;;;Netto;;;;;;;;;;;;;;;Buchungsdatum;;;Faelligkeit;;;;PROVART;;;;;;;;;";

            AddDummyHeaderZeile(Source, Encoding, Zeile);
        }
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            dt.RemoveRows((r) => !"K".Equals(r["InhaltK"]));

            dt.RemoveRows((r) => string.IsNullOrEmpty(r["PoliceNr"].ToString()));

            foreach (DataRow r in dt.Rows)
            {
                string pno = r["PoliceNr"].ToString();


                // Split yields one more part than there are dashes, so 2 or 3 means one or two
                // dashes. For example "12-0345-6" loses the 0 after the first dash ("12-345-6"),
                // then that dash ("12345-6"), then everything from the second dash on, giving
                // "12345". The result is stored only when a second dash was found.
                int dashCount = pno.Split('-').Length;

                if (dashCount == 2 || dashCount == 3)
                {
                    int firstDashIndex = pno.IndexOf('-');

                    if (firstDashIndex != -1) // Make sure there's at least one dash in the string
                    {
                        // Check the next character after the first dash
                        if (pno.Substring(firstDashIndex + 1).StartsWith('0'))
                        {
                            pno = pno.Remove(firstDashIndex + 1, 1); // Remove it
                        }

                        // Remove the first dash explicitly
                        pno = pno.Remove(firstDashIndex, 1);

                        // Recalculate the index of the second dash after the first one was removed
                        int secondDashIndex = pno.IndexOf('-');

                        if (secondDashIndex != -1)
                        {
                            // Cut the string at the position of the second dash
                            pno = pno.Remove(secondDashIndex);
                            r["PoliceNr"] = pno;
                        }
                    }
                }


                // Rows without a due date take the booking date, and 1 January 1900 is passed as
                // the default for Get.
                var dt1 = r.Get<DateTime>("Buchungsdatum", new DateTime(1900, 1, 1));
                if (r["Faelligkeit"].ToString() == "")
                {
                    r["Faelligkeit"] = dt1;
                }
            }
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
