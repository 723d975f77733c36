/*
 * Imports an Ostangler file by replacing its first line with a positional header, so that the
 * identity mapping finds the wanted columns. Rows are summed per policy, commission type and due
 * date, and error lines append name, first name and amount.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class OstanglerBrandgilde : ProvImporto
    {
        public OstanglerBrandgilde(string Importdatei) : base(Importdatei, "Ostangler Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            FelderMapping = new Dictionary<string, string>()
            {
                { "PoliceNr", "PoliceNr" },
                { "PROVART", "PROVART" },
                { "Netto", "Netto" },
                { "Faelligkeit", "Faelligkeit" },
                { "VN_Name", "VN_Name" },
                { "VN_Vorname", "VN_Vorname" },
            };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();
            // The first line is removed before the dummy header is written, so the dummy header
            // takes its place.
            RemoveFirstRow(Source, Encoding);
            // Each name sits at the column position it labels: PoliceNr is the second column,
            // PROVART the sixth, Netto the eleventh and Faelligkeit the twelfth. Empty entries
            // leave the other columns unnamed, and adding or dropping a semicolon shifts every
            // field after it.
            string dummyheader = ";PoliceNr;;;;PROVART;;;;;Netto;Faelligkeit;;;;VN_Name;;VN_Vorname;;;;;;;";
            AddDummyHeaderZeile(Source, Encoding, dummyheader);
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";VN_Name;VN_Vorname;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string vp = r.Get("VN_Vorname", "");
            string betrag = r.Get("Netto", "");

            Fehler($"{Nachricht};{vn};{vp};{betrag}");
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            var gruppierteImport =
                from r in dtImport.AsEnumerable()
                group r by new
                {
                    // Rows of one policy with the same type and due date merge, so their Netto
                    // values are added.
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
