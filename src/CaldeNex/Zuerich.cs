/*
 * Imports a Zurich commission file, appends the reason column to the commission type and sums the
 * commission per policy, combined type and due date. Error lines append policyholder and amount.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class Zuerich : ProvImporto
    {
        public Zuerich(string Importdatei) : base(Importdatei, "Zürich Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // Grund is read as PROVART2 so that Normalize can merge it into PROVART.
            FelderMapping = new Dictionary<string, string>()
            {
                { "Beginn/Fälligkeit", "Faelligkeit" },
                { "VSNR/Stamm-Nr", "PoliceNr" },
                { "Provisionsart", "PROVART" },
                { "Provision", "Netto" },
                { "VN / Buchungstext", "VN_Name" },
                { "Grund", "PROVART2" },
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            foreach (DataRow r in dt.Rows)
            {
                // The values are joined without a separator, so type "A" and reason "B" become
                // "AB", and an empty DBNull cell adds nothing. Since PROVART is in the grouping
                // key, one type with different reasons ends up in separate groups.
                r["PROVART"] = r["PROVART"]?.ToString() + r["PROVART2"].ToString();
            }
        }


        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string betrag = r.Get("Netto", "");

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
