/*
 * Imports a VWB commission file. Credits and debits arrive in separate columns and are merged into
 * a signed Netto, policy numbers lose their leading zeros, and names written as a surname with the
 * given name in parentheses are turned around. Rows are summed per policy, start and
 * Wertungssumme, while a finer key adds person data for contract grouping. Error lines append
 * policyholder, insured person and amount.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex
{
    public class Volkswohlbund : ProvImporto
    {
        public override string BafinNr => "1099";

        public Volkswohlbund(string Importdatei) : base(Importdatei, "VWB Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            // LAST becomes Storno and PROV becomes Wertungssumme; Normalize reads Storno to set
            // the sign of Netto.
            FelderMapping = new Dictionary<string, string>()
            {
                { "VNR", "PoliceNr" },
                { "AART", "PROVART" },
                { "BEG", "Beginn" },
                { "GUT", "Netto" },
                { "LAST", "Storno" },
                { "IPZEDT", "Faelligkeit" },
                { "VP", "VP_Name" },
                { "VPGB", "VP_Geburtstag" },
                { "VN", "VN_Name" },
                { "VNGB", "VN_Geburtstag" },
                { "PLZ", "VN_PLZ" },
                { "PROV", "Wertungssumme" }
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                decimal storno = dt.Rows[i].Get("Storno", 0M);
                // A positive Storno replaces Netto with its negative, so GUT 0 and LAST 25.00 give
                // Netto -25.00. With a Storno of 0 or below, the GUT value stays.
                dt.Rows[i]["Netto"] = storno > 0 ? storno * -1 : dt.Rows[i]["Netto"];
            }

            foreach (DataRow r in dt.Rows)
            {
                // This turns "000123" into "123", and a number made only of zeros becomes empty.
                r["PoliceNr"] = r["PoliceNr"].ToString().TrimStart('0');
                // Rows whose name has no parentheses keep it as it is.
                r["VN_Name"] = TransferPersonFormat(r["VN_Name"].ToString());
                r["VP_Name"] = TransferPersonFormat(r["VP_Name"].ToString());
            }
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            var gruppierteImport =
                from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Beginn = r["Beginn"],
                    Wertungssumme = r["Wertungssumme"]
                } into g
                select new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };

            return gruppierteImport;
        }

        /// <summary>
        /// Person names, birthdays and postcode are added to the key. Rows of one policy that
        /// differ only in VN_PLZ therefore form separate groups here, while GetGroupedData merges
        /// them.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedDataVertrag()
        {
            var gruppierteImport =
                from r in dtImport.AsEnumerable()
                group r by new
                {
                    PoliceNr = r["PoliceNr"],
                    Beginn = r["Beginn"],
                    VP_Name = r["VP_Name"],
                    VP_Geburtstag = r["VP_Geburtstag"],
                    VN_Name = r["VN_Name"],
                    VN_Geburtstag = r["VN_Geburtstag"],
                    VN_PLZ = r["VN_PLZ"],
                    Wertungssumme = r["Wertungssumme"]
                } into g
                select new MyGroupedData
                {
                    Rows = g.ToList(),
                    Netto = g.Sum(z => z.Get<decimal>("Netto"))
                };

            return gruppierteImport;
        }

        /// <summary>
        /// Moves the part inside the parentheses to the front, e.g. "Muster (Anna)" becomes "Anna
        /// Muster " with the trailing space kept. Anything after the closing parenthesis is cut off;
        /// a name without parentheses stays as it is.
        /// </summary>
        string TransferPersonFormat(string name)
        {
            // Gegekrt wegen Personalausweis kommt in der Versicherungssoftware        
            string schreibweise = name;
            // Both parentheses must be present. Only the first '(' and the first ')' are used, so
            // with two bracketed parts only the first one moves to the front.
            if (name.Contains("(") && name.Contains(')'))
                schreibweise = name.Substring(name.IndexOf('(') + 1, name.IndexOf(')') - name.IndexOf('(') - 1) + " " + name.Substring(0, name.IndexOf('('));
            return schreibweise;
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            string vn = r.Get("VN_Name", "");
            string vp = r.Get("VP_Name", "");
            string betrag = r.Get("Netto", "");

            // The order matches the three header columns appended in GetFehlerHeader.
            Fehler($"{Nachricht};{vn};{vp};{betrag}");
        }
    }
}
