/*
 * Reads commission records in Windows-1252 and gives them a dummy header in PrepareInput so that
 * fields are named by position. Normalize keeps only OZ4 records that have a policy number and a
 * movement type outside 30–35. It converts zero-padded amounts with a trailing sign into decimals
 * and short date codes into DateTime. NormalizeProv builds PROVART from movement type, reference
 * type and line of business. GetGroupedData sums Netto per policy, type, due date, start and
 * absolute valuation sum.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using BJ.DB;
using BJ.Sys;

namespace CaldeNex
{
    public class Stuttgarter : ProvImporto
    {
        /// <summary>
        /// A fixed register number, the same for every instance of this importer.
        /// </summary>
        public override string BafinNr
        {
            get { return "1104"; }
        }

        public Stuttgarter(string Importdatei)
            : base(Importdatei, "Stuttgarter Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>()
            {
                    {"Satzart","Satzart"}
                    ,{"PoliceNr","PoliceNr"}
                    ,{"Beginn","Beginn"}
                    ,{"VN_Name","VN_Name"}
                    ,{"Netto","Netto"}
                    ,{"Faelligkeit","Faelligkeit"}
                    ,{"Bewegungsart","Bewegungsart"}
                    ,{"Bezugsart","Bezugsart"}
                    ,{"Wertungssumme","Wertungssumme"}
            };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();

            // Sparte and PROVART are named in this header although FelderMapping lists neither;
            // NormalizeProv reads Sparte, and PROVART is the last named field.
            string dummyHeaderZeile = "Satzart;;;PoliceNr;Beginn;;Bezugsart;;Sparte;;;;Bewegungsart;VN_Name;Wertungssumme;;Netto;Faelligkeit;;;;;;;;;;;;;;;;PROVART";
            AddDummyHeaderZeile(Source, Encoding, dummyHeaderZeile);
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            dt.RemoveRows(r => "OZ4".Equals(r["Satzart"]) == false);
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
            // Movement types are trimmed before the check. NormalizeProv applies the same 30–35
            // filter to the table it receives.
            dt.RemoveRows(r => new[] { "30", "31", "32", "33", "34", "35" }.Contains(r["Bewegungsart"].ToString().Trim()));

            foreach (var dr in dt.Rows.OfType<DataRow>())
            {
                string netto = dr["Netto"].ToString().TrimStart('0');
                // An empty field leaves nothing after TrimStart, so Substring gets a negative length
                // and throws; a zero amount leaves the lone sign character, and the "0" put in
                // front of the empty digits reads as 0.
                dr["Netto"] = Convert.ToDecimal("0" + netto.Substring(0, netto.Length - 1)) * (netto.Right(1) == "-" ? -1 : 1);

                // Parsed the same way as Netto: "0001500-" trims to "1500-", keeps the digits
                // "1500" and becomes -1500. Any last character other than "-" keeps the value
                // positive.
                string wertungssumme = dr["Wertungssumme"].ToString().TrimStart('0');
                dr["Wertungssumme"] = Convert.ToDecimal("0" + wertungssumme.Substring(0, wertungssumme.Length - 1)) * (wertungssumme.Right(1) == "-" ? -1 : 1);

                // Both date fields go through GetDatum, so codes of any length other than 4 or 6
                // become 1 January 1900.
                dr["Faelligkeit"] = this.GetDatum(dr["Faelligkeit"].ToString());
                dr["Beginn"] = this.GetDatum(dr["Beginn"].ToString());
            }
        }

        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);

            dt.RemoveRows(r => new[] { "30", "31", "32", "33", "34", "35" }.Contains(r["Bewegungsart"].ToString().Trim()));

            foreach (var dr in dt.Rows.OfType<DataRow>())
            {
                // The three codes are joined without separators. For example Bewegungsart "45",
                // Bezugsart "1" and Sparte "X" give "451X".
                dr["PROVART"] = dr["Bewegungsart"].ToString() + dr["Bezugsart"].ToString() + dr["Sparte"].ToString();
            }
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN_Name = r.Get<string>("VN_Name");
            var Betrag = r.Get<string>("Netto");

            Fehler($"{Nachricht};{VN_Name};{Betrag}");
        }

        /// <summary>
        /// Rows share a group only when policy, type, due date, start and Nettobeitrag all agree;
        /// the group's Netto is the decimal sum of its rows.
        /// </summary>
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            var query = dtImport.AsEnumerable()
                .GroupBy(r =>
                        new
                        {
                            PoliceNr = r["PoliceNr"],
                            PROVART = r["PROVART"],
                            Faelligkeit = r["Faelligkeit"],
                            Begin = r["Beginn"],
                            Nettobeitrag = new[] { "45", "55" }.Contains(r["Bewegungsart"].ToString().Trim()) ? (decimal?)null : Math.Abs(r.Get<decimal>("Wertungssumme")),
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

        /// <summary>
        /// A 4-character code gives year 2000 plus its first two digits, the month from the next
        /// two, and day 1. A 6-character code also takes the day from its last two digits. Any
        /// other length returns the fallback, and a month or day out of range makes the DateTime
        /// constructor throw.
        /// </summary>
        private DateTime GetDatum(string strDatum)
        {
            DateTime result = new DateTime(1900, 1, 1);
            if (strDatum.Length == 4)
            {
                result = new DateTime(2000 + Convert.ToInt16(strDatum.Substring(0, 2)), Convert.ToInt16(strDatum.Substring(2, 2)), 1);
            }
            if (strDatum.Length == 6)
            {
                result = new DateTime(2000 + Convert.ToInt16(strDatum.Substring(0, 2)), Convert.ToInt16(strDatum.Substring(2, 2)),
                                      Convert.ToInt16(strDatum.Substring(4, 2)));
            }
            return result;
        }
    }
}
