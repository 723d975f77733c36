/*
 * Imports fund commission data read with Windows-1252. The constructor maps the export's German
 * headers to internal names. Normalize turns the Bewertungsbasis values into dot-decimal strings
 * and drops every column the mapping does not produce. GetGroupedData sums net commission per
 * depot number, commission type and WKN. Contracts are created as VertragFond and handled by
 * VertrageManagerNetfonds. ErkenneProvisionsart uses the fund contract in a row's "Vertrag" cell
 * to split the combined type "EAP/LAP".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using BJ.DB;

namespace CaldeNex
{
    public class Netfonds : ProvImporto
    {
        /// <summary>
        /// The one-argument form passes the fixed label "Netfonds Import Prov-Daten" as Username.
        /// </summary>
        public Netfonds(string Importdatei) : this(Importdatei, "Netfonds Import Prov-Daten") { }
        public Netfonds(string Importdatei, string Username)
            : base(Importdatei, Username, Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>()
            {
                    { "Depotnummer", "PoliceNr"},
                    { "Transaktionsdatum", "Faelligkeit"},
                    { "Provisionsart", "PROVART"},
                    { "Provision(Netto) (Euro)", "Netto"},
                    { "Kunde Nachname", "VN_Name"},
                    { "Kunde Vorname", "VN_Vorname"},
                    { "Fondsname", "Fondsname"},
                    { "WKN", "WKN"},
                    { "ISIN", "ISIN"},
                    { "Bewertungsbasis", "Beitrag"},
                    { "Eigen/Overhead", "EigenOverhead"},
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            var removeCols = new List<string>();
            // Names are collected first and removed only after the loops, because removing columns
            // while enumerating Columns would break that enumeration.
            foreach (DataColumn col in dtImport.Columns)
            {
                if (!FelderMapping.ContainsValue(col.ColumnName))
                    removeCols.Add(col.ColumnName);
            }

            foreach (DataRow dr in dtImport.Rows)
            {
                // Converts the German number format: "1.234,56" becomes "1234.56". The thousands
                // dots must go first, before the comma turns into the decimal point.
                dr["Beitrag"] = dr["Beitrag"].ToString().Replace(".", "").Replace(",", ".");
            }

            foreach (var rem in removeCols)
                dtImport.Columns.Remove(rem);
        }

        public override string ErkenneProvisionsart(DataRow r)
        {
            var provArtDaten = base.ErkenneProvisionsart(r);
            // Only a row holding a VertragFond whose base result is "EAP/LAP" is refined; every
            // other row keeps the base result.
            if (r["Vertrag"] is VertragFond v && provArtDaten == "EAP/LAP")
            {
                var lowered = v.ProvisionsartZurErkennung.ToLowerInvariant();
                if (lowered == "abschlussprovision")
                {
                    // For an acquisition commission the result is EAP only when the status group
                    // is not "vertrag" and the payment mode is "E", both compared
                    // case-insensitively; otherwise it is LAP. Any other ProvisionsartZurErkennung
                    // leaves "EAP/LAP" as it is.
                    provArtDaten = v.StatusGruppe.ToLowerInvariant().Equals("vertrag") == false && v.Zahlweise.ToUpperInvariant() == "E" ? "EAP" : "LAP";
                }
            }

            return provArtDaten;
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
            var Name = r.Get<string>("VN_Name");
            var Vorname = r.Get<string>("VN_Vorname");
            var Provisionsart = r.Get<string>("PROVART");
            var Betrag = r.Get<string>("Netto");
            var Fondsname = r.Get<string>("Fondsname");
            var WKN = r.Get<string>("WKN");
            var Beitrag = r.Get<string>("Beitrag");

            Fehler($"{Nachricht};{Name};{Vorname};{Provisionsart};{Betrag};{WKN};{Fondsname};{Beitrag}");
        }

        public override VertraegeManager GetVertraegeManager()
        {
            return new VertrageManagerNetfonds(dtImport);
        }

        /// <summary>
        /// Because WKN is part of the key, a depot holding several funds yields one group per fund
        /// and commission type.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            var query = dtImport.AsEnumerable()
                .GroupBy(r =>
                        new
                        {
                            PoliceNr = r["PoliceNr"],
                            PROVART = r["PROVART"],
                            WKN = r["WKN"],
                        },
                          (key, g) =>
                          {
                              return new MyGroupedData
                              {
                                  Rows = g.ToList(),
                                  Netto = g.Sum(z => z.Get<decimal>("Netto"))
                              };
                          }
                    );
            return query;
        }
    }
}
