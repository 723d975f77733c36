/*
 * Imports a Direkt-Assekuranz commission file, drops rows without a policy number and sums the
 * commission per policy, customer and due date.
 */
using System.Text;
using System.Data;
using BJ.DB;

namespace CaldeNex
{
    public class DirektAssekuranz : ProvImporto
    {
        public DirektAssekuranz(string Importdatei) : base(Importdatei, "Direkt-Assekuranz Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // The file's own Netto column is renamed to Netto2 while PROV becomes Netto, so every
            // later sum and error line uses the commission amount.
            FelderMapping = new Dictionary<string, string>()
            {
                { "Vers. Nummer", "PoliceNr" },
                { "Vers. Nehmer", "VN_Name" },
                { "Fällig von", "Faelligkeit" },
                { "Netto", "Netto2" },
                { "PROV", "Netto" },
            };
        }
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // A DBNull cell turns into an empty string through ToString, so both blank and missing
            // policy numbers are dropped and no group gets an empty policy key.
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

            // The values appear in the order of the two header columns appended by
            // GetFehlerHeader.
            Fehler($"{Nachricht};{vn};{betrag}");
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            var gruppierteImport =
                from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    VN_Name = r["VN_Name"],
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
