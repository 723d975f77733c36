/*
 * Imports Helvetia provision data from a 1252-encoded file. The file's first line is dropped and a
 * heading line built from the layout in Zeile is added, and the last two rows are cut off after
 * parsing. Rows are then summed per policy, provision type and due date. Helvetia_LEBEN reuses all
 * of this with its own layout.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class Helvetia : ProvImporto
    {
        /// <summary>
        /// The field is public and writable so that a subclass constructor can put in another
        /// layout. PrepareInput reads it, so the change takes effect only if it happens before that
        /// call.
        /// </summary>
        public string Zeile = ";Versicherungs-Schein-Nr.;Versicherungsnehmer;Abrechnungszeitraum von;;;;;;Verguetungsgrundlage;;;;;;Verguetung;;";
        
        public Helvetia(string Importdatei) : base(Importdatei, "Helvetia Import Prov-Daten",Encoding.GetEncoding(1252)) 
        {
            FelderMapping = new()
            {
                 { "Versicherungs-Schein-Nr.","PoliceNr"},
                 { "Versicherungsnehmer","VN_Name"},
                 { "Abrechnungszeitraum von","Faelligkeit"},
                 { "Verguetung","Netto"},
                 {"Verguetungsgrundlage","PROVART"},
            };

            
        }
        protected override void PrepareInput()
        {
            base.PrepareInput();
            RemoveFirstRow(Source, Encoding);
            AddDummyHeaderZeile(Source, Encoding, Zeile);
        }
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            //2 leerzeilen am Ende löschen
            if(dt.Rows.Count >= 2)
            {
                // With fewer than two rows, nothing is removed.
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
            }
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }
        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get<string>("VN_Name", "");
            var Betrag = r.Get<string>("Netto", "");

            Fehler($"{Nachricht};{VN};{Betrag}");
        }
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Rows with equal PoliceNr, PROVART and Faelligkeit form one group whose Netto is
            // their decimal sum, e.g. 10.00 and -2.50 give 7.50. The query is deferred, so
            // dtImport is read only when the caller enumerates the result.
            var groupedData = dtImport.AsEnumerable()
           .GroupBy(r => new//Nach VS-Schein-Nr, Verguetungsgrundlage, Abrechnungszeitraum
           {
               PoliceNr = r["PoliceNr"],
               PROVART = r["PROVART"],
               Faelligkeit = r["Faelligkeit"],
           })
           .Select(g => new MyGroupedData()
           {
               Rows = g.ToList(),
               Netto = g.Sum(z => z.Get<decimal>("Netto"))
           });

            return groupedData;

        }
    }
}
