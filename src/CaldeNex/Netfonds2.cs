/*
 * Reads fund commission exports with the same Windows-1252 encoding, column mapping, Beitrag
 * conversion and column removal as Netfonds. It keeps the base class's commission-type
 * recognition, contract creation and contract manager. GetGroupedData groups only by depot number
 * and commission type, so the amounts of different funds are added together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using BJ.DB;

namespace CaldeNex
{
    public class Netfonds2 : ProvImporto
    {
        /// <summary>
        /// The one-argument form passes the fixed label "Netfonds2 Import Prov-Daten" as Username.
        /// </summary>
        public Netfonds2(string Importdatei) : this(Importdatei, "Netfonds2 Import Prov-Daten") { }
        public Netfonds2(string Importdatei, string Username)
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
            // Unmapped column names are gathered first and removed after the Beitrag pass, so the
            // Columns collection is not changed while it is enumerated.
            foreach (DataColumn col in dtImport.Columns)
            {
                if (!FelderMapping.ContainsValue(col.ColumnName))
                    removeCols.Add(col.ColumnName);
            }

            foreach (DataRow dr in dtImport.Rows)
            {
                // For example "12.500,00" becomes "12500.00": thousands dots are removed, then the
                // comma becomes the decimal point.
                dr["Beitrag"] = dr["Beitrag"].ToString().Replace(".", "").Replace(",", ".");
            }

            foreach (var rem in removeCols)
                dtImport.Columns.Remove(rem);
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

        /// <summary>
        /// Without WKN in the key, all funds under one depot and commission type fall into a single
        /// group; two rows of 10.00 and 5.50 give a Netto of 15.50.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            var query = dtImport.AsEnumerable()
                .GroupBy(r =>
                        new
                        {
                            PoliceNr = r["PoliceNr"],
                            PROVART = r["PROVART"],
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
