/*
 * Imports VHV provision data from a 1252-encoded file with BafinNr 5862. PrepareInput cuts the
 * first four lines out of the source file on disk, and Normalize trims two cells by position and
 * drops rows without a policy number. NormalizeProv then drops rows that lack a provision type or
 * a value in the first column.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class VHV : ProvImporto
    {
        public override string? BafinNr => "5862";

        public VHV(string Importdatei) : base(Importdatei, "VHV Import Prov-Daten", Encoding.GetEncoding(1252)) 
        {
            FelderMapping = new()
            {
                 {"Vers.Schein-Nr.","PoliceNr"},
                 {"Bu - Datum","Faelligkeit"},
                 {"Datum von","Beginn"},
                 {"Prov.Betrag","Netto"},
                 {"Name 1","VN_Name"},
                 {"Name 2","VN_Vorname"},
                 {"B-A","PROVART"},
            };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();
            //Vier Zeilen raus
            string[] lines = File.ReadAllLines(Source, Encoding);

            // The source file is overwritten in place, so each run removes four more lines. A file
            // with fewer than four lines makes this array size negative, and the call throws.
            var linesCopy = new string[lines.Length - 4];
            for (int i = 4; i < lines.Length; i++)
            {
                linesCopy[i - 4] = lines[i];
            }

            File.WriteAllLines(Source, linesCopy, Encoding);
        }
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Zelle 1 trimmen
            ReplaceTrim(dt, 1);

            //Zelle 13 trimmen
            ReplaceTrim(dt, 13);

            //Zeilen ohne SNR loeschen
            dt.RemoveRows((r) => "".Equals(r["PoliceNr"].ToString()));
        }
        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            dt.RemoveRows((r) => "".Equals(r["PROVART"].ToString()));


            // Column 0 is chosen by position, independent of the mapped names.
            dt.RemoveRows((r) => "".Equals(r[0].ToString()));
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
