/*
 * Reads an Allianz commission file in Windows-1252, renames its columns to the common field names
 * through FelderMapping and groups the rows into booking units whose Netto is the sum of their
 * rows. The base class drives the steps; this class adds a row removal after the base
 * NormalizeProv, two extra columns in error lines and its own grouping key.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class Allianz : ProvImporto
    {
        public override string BafinNr => "6949";

        public Allianz(string Importdatei) : base(Importdatei, "Allianz Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // Keys are the file's header texts, and values are the column names that Fehler and
            // GetGroupedData read afterwards.
            FelderMapping = new Dictionary<string, string>()
            {
                { "Ordnungsnummer", "PoliceNr" },
                { "Fälligkeit", "Faelligkeit" },
                { "Name Versicherungsnehmer", "VN_Name" },
                { "Betrag", "Netto" },
                { "Art", "PROVART" },
                { "Provisionsbasissumme", "Wertungssumme" },
                { "Haftzeit bis", "HaftzeitBis" },
            };
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            RemoveRows(dt, 2, true);
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string betrag = r.Get("Netto", "");

            // The values follow the order of the two columns GetFehlerHeader appends, so both must
            // change together.
            Fehler($"{Nachricht};{vn};{betrag}");
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            var gruppierteImport =
                from r in dtImport.AsEnumerable()
                group r by new
                {
                    // Math.Abs on Wertungssumme lets a cancellation row with a negative basis join
                    // its original. Rows with bases 1000 and -1000 and amounts 50 and -50 form one
                    // group with Netto 0.
                    PoliceNr = r["PoliceNr"],
                    PROVART = r["PROVART"],
                    Faelligkeit = r["Faelligkeit"],
                    Wertungssumme = Math.Abs(r.Get<decimal>("Wertungssumme")),// falsche Bemessungsgrundlagen bei Stornos beheben
                    HaftzeitBis = r["HaftzeitBis"],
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
