/*
 * Imports a FondsFinanz fund commission file. Columns are renamed through FelderMapping, unmapped
 * columns are dropped, and an ISIN column is filled from the combined ISIN/WKN field. Rows with a
 * marker in Bemerkung are removed before commissions are summed per depot, customer, type and WKN.
 * It creates VertragFond contracts and hands dtImport to VertrageManagerFonds.
 */
using System.Text;
using System.Data;
using BJ.DB;

namespace CaldeNex
{
    public class FondsFinanz : ProvImporto
    {
        public FondsFinanz(string Importdatei) : base(Importdatei, "FondsFinanz Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // Bemerkung is mapped so that it survives the column pruning in Normalize and can
            // still be read by NormalizeProv.
            FelderMapping = new Dictionary<string, string>()
            {
                { "Depotnummer", "PoliceNr" },
                { "Buchungsdatum", "Faelligkeit" },
                { "Prov.Art", "PROVART" },
                { "Provision", "Netto" },
                { "Kunde Nachname", "VN_Name" },  
                { "Kunde Vorname", "VN_Vorname" },                 
                { "Fondsname", "Fondsname" },   //neues Feld
                { "ISIN/WKN", "WKN" },    //neues Feld              
                { "Anlagebetrag", "Beitrag" },   //neues Feld
                { "Bemerkung", "Bemerkung" },                  
            };
        }
        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // Spalten, die nicht verändert wurden, werden gelöscht.
            List<string> NichtImportierteSpalten = new List<string>();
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

            // ISIN is added after the pruning loop, because it is not a mapping value and would
            // otherwise be deleted. Each row gets the same text in WKN and ISIN, since the file
            // has a single column for both.
            dtImport.Columns.Add("ISIN");
            foreach(DataRow r in dtImport.Rows)
            {
                r["ISIN"] = r["WKN"];
            }
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);

            // Drops rows whose remark contains the text VLAE anywhere. The check is
            // case-sensitive.
            dt.RemoveRows(r => r["Bemerkung"].ToString().Contains("VLAE"));
        }

        public override Vertrag CreateVertrag()
        {
            return new VertragFond();
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Name;Vorname;Provisionsart;Betrag;WKN;Fondsname;Beitrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string nachname = r.Get("VN_Name", "");
            string vorname = r.Get("VN_Vorname", "");
            string provisionsart = r.Get("PROVART", "");
            string betrag = r.Get("Netto", "");
            string fondsname = r.Get("Fondsname", "");
            string WKN = r.Get("WKN", "");
            string beitrag = r.Get("Beitrag", "");

            // The order must match the seven names GetFehlerHeader appends; ISIN is not among
            // them.
            Fehler($"{Nachricht};{nachname};{vorname};{provisionsart};{betrag};{WKN};{fondsname};{beitrag}");
        }

        public override VertraegeManager GetVertraegeManager()
        {
            return new VertrageManagerFonds(dtImport);
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // First and last names are both in the key, so two customers who share a surname under
            // one depot stay in separate groups.
            var gruppierteImport =
                from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    VN_Name = r["VN_Name"],
                    VN_Vorname = r["VN_Vorname"],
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
