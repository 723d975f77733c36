/*
 * Imports Generali provision data from a 1252-encoded file and reports 1139 as its BafinNr. Beyond
 * the base normalization, rows flagged "L" in column 11 get their policy number rewritten to a
 * shorter form, while all other rows keep theirs untouched. Failed rows are reported with holder,
 * insured person and amount.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class Generali : ProvImporto
    {
        public override string? BafinNr => "1139";
        public Generali(string Importdatei) : base(Importdatei, "Generali Import Prov-Daten", Encoding.GetEncoding(1252)) 
        {
            FelderMapping = new()
            {
                 {"Kunde","VN_Name"},
                 {"Versicherte Person","VP_Name"},
                 {"VSNR","PoliceNr"},
                 {"ProvArt","PROVART"},
                 {"ProvCourt","Netto"},
                 {"Fälligvon","Faelligkeit"},
                 {"Laufzeitvon","Beginn"},
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);


            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Column 11 is chosen by position, not by name, so this depends on the file's
                // column order; the match ignores case.
                if (dt.Rows[i][11].ToString().Equals("L",StringComparison.InvariantCultureIgnoreCase))
                {
                    var pol = dt.Rows[i]["PoliceNr"].ToString().Trim();

                    // For example " 1612345678 " is trimmed, loses the prefix 16 to give
                    // "12345678", and then loses its last digit to give "1234567". Numbers with
                    // any other start only lose the last character.
                    if (pol.StartsWith("10") || pol.StartsWith("16"))
                    {
                        pol = pol.Remove(0, 2);
                    }

                    // Check if the string length is greater than 1 to avoid exceptions
                    if (pol.Length > 1)
                    {
                        // Remove the last character by removing 1 character at the position (Length - 1)
                        pol = pol.Remove(pol.Length - 1, 1);
                    }

                    dt.Rows[i]["PoliceNr"] = pol;
                }
                
            }
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
        }
        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get<string>("VN_Name", "");
            var VP = r.Get<string>("VP_Name", "");
            var Betrag = r.Get<string>("Netto", "");

            Fehler($"{Nachricht};{VN};{VP};{Betrag}");
        }
    }
}
