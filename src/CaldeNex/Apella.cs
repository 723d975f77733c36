/*
 * Imports an Apella fund commission file. Columns are renamed through FelderMapping, any column
 * outside the mapping's target names is dropped, and the rows are summed per account, customer,
 * commission type and WKN. Fund contracts come from VertragFond and VertrageManagerFonds, which
 * receives the same dtImport table. Error lines carry seven extra fields after the base header.
 */
using System.Text;
using System.Data;
using BJ.DB;

namespace CaldeNex
{
    public class Apella : ProvImporto
    {
        public Apella(string Importdatei) : base(Importdatei, "Apella Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // Mapping values are the only column names Normalize keeps, so a new field needs an
            // entry here even when source and target names match, as they do for WKN and ISIN.
            FelderMapping = new Dictionary<string, string>()
            {
                { "Kontonummer", "PoliceNr" },
                { "WKN", "WKN" },
                { "ISIN", "ISIN" },
                { "Courtageart", "PROVART" },
                { "Courtagesumme", "Netto" },
                { "Datum", "Faelligkeit" },                
                { "Produkt", "Fondsname" },   //neues Feld              
                { "Kundenname", "VN_Name" },    //neues Feld                              
                { "Anlagesumme", "Anlagesumme" },   //neues Feld

            };
        }
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Spalten, die nicht verändert wurden, werden gelöscht.
            List<string> NichtImportierteSpalten = new List<string>();
            // Names are collected first and removed in a second loop, because removing from
            // Columns while enumerating it would break the foreach. The loop works on dtImport,
            // not on the dt parameter.
            foreach (DataColumn spalte in dtImport.Columns)
            {
                if (!FelderMapping.ContainsValue(spalte.ColumnName))
                {
                    NichtImportierteSpalten.Add(spalte.ColumnName);
                }
            }
            foreach (string spalte in NichtImportierteSpalten)
            {
                dtImport.Columns.Remove(spalte);
            }
        }

        public override Vertrag CreateVertrag()
        {
            return new VertragFond();
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Name;Provisionsart;Betrag;WKN;ISIN;Fondsname;Anlagesumme";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string nachname = r.Get("VN_Name", "");
            string provisionsart = r.Get("PROVART", "");
            string betrag = r.Get("Netto", "");            
            string fondsname = r.Get("Fondsname", "");
            string WKN = r.Get("WKN", "");
            string ISIN = r.Get("ISIN", "");
            string anlagesumme = r.Get("Anlagesumme", "");

            // The field order here must match the seven names appended in GetFehlerHeader.
            Fehler($"{Nachricht};{nachname};{provisionsart};{betrag};{WKN};{ISIN};{fondsname};{anlagesumme}");
        }

        public override VertraegeManager GetVertraegeManager()
        {
            return new VertrageManagerFonds(dtImport);
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // The date is not part of the key. Two rows with the same account, customer, type and
            // WKN, with 10.00 and 5.50 on different dates, become one group with Netto 15.50.
            var gruppierteImport =
                from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    VN_Name = r["VN_Name"],
                    PROVART = r["PROVART"],
                    WKN = r["WKN"],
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
