/*
 * Imports a Württembergische commission file. PrepareInput strips leading lines, Normalize drops
 * rows without a policy number, and commissions are summed per policy, commission type and due
 * date. Error lines append policyholder and amount.
 */
using System.Text;
using System.Data;
using BJ.DB;

namespace CaldeNex
{
    public class Wuerttembergische : ProvImporto
    {
        public override string BafinNr => "1005";

        public Wuerttembergische(string Importdatei) : base(Importdatei, "Wuerttembergische Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // The file's Vertrag column is renamed to Vertrag2; nothing in this class reads it.
            FelderMapping = new Dictionary<string, string>()
            {
                { "Versicherungs-Nr.", "PoliceNr" },
                { "Fäll. Dat Vertrag", "Faelligkeit" },
                { "Name VN", "VN_Name" },
                { "Betrag", "Netto" },
                { "Cour. Art", "PROVART" },
                { "Vertrag", "Vertrag2" },
            };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();
            // The loop runs for i from 0 to 8, so nine leading lines are removed from Source and
            // the file's tenth line becomes its first.
            for (int i = 0; i <= 8; i++)
            {
                RemoveFirstRow(Source, Encoding);
            }
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // Empty policy numbers, including DBNull cells that ToString turns into an empty
            // string, are dropped before grouping.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string betrag = r.Get("Netto", "");

            // The order matches the two columns GetFehlerHeader appends.
            Fehler($"{Nachricht};{vn};{betrag}");
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            var gruppierteImport =
                from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    PROVART = r["PROVART"],
                    Faelligkeit = r["Faelligkeit"]
                } into g
                select new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };

            return gruppierteImport;
        }
    }
}
