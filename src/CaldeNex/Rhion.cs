/*
 * Imports courtage files read with Windows-1252, mapping contract, collection period, reason,
 * policyholder and courtage amount to internal names. Normalize replaces each collection-period
 * text with a DateTime from GetBeginnDatum. It then removes rows whose first column holds an empty
 * string. GetGroupedData sums Netto per policy, commission type and due date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using BJ.DB;
using BJ.Sys;

namespace CaldeNex
{
    public class Rhion : ProvImporto
    {
        public Rhion(string Importdatei)
            : base(Importdatei, "Rhion Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>()
            {
                    {"Vertrag","PoliceNr"}
                    ,{"Erhebungs Zeitraum","Faelligkeit"}
                    ,{"Grund","PROVART"}
                    ,{"Versicherungsnehmer","VN_Name"}
                    ,{"Courtagebetrag","Netto"}
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // The period text is overwritten by a DateTime. A text that is not 21 characters
                // long gets the 1 January 1900 fallback.
                dt.Rows[i]["Faelligkeit"] = this.GetBeginnDatum(dt.Rows[i]["Faelligkeit"].ToString());
            }

            // Only a cell equal to the string "" matches here; a DBNull in the first column does
            // not.
            dt.RemoveRows(r => "".Equals(r[0]));
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN_Name = r.Get<string>("VN_Name");
            var Netto = r.Get<string>("Netto");

            Fehler($"{Nachricht};{VN_Name};{Netto}");
        }

        /// <summary>
        /// Only a 21-character period of the form dd.MM.yyyy-dd.MM.yyyy is parsed. From its first
        /// ten characters, the day comes from positions 0–1, the month from 3–4 and the year from
        /// 6–9. A text of that length that does not parse makes Convert or the DateTime constructor
        /// throw.
        /// </summary>
        private DateTime GetBeginnDatum(string strDatum)
        {
            DateTime result = new DateTime(1900, 1, 1);
            if (strDatum.Length == 21)
            {
                strDatum = strDatum.Left(10);
                result = new DateTime(Convert.ToInt16(strDatum.Substring(6, 4)), Convert.ToInt16(strDatum.Substring(3, 2)), Convert.ToInt16(strDatum.Substring(0, 2)));
            }
            return result;
        }

        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            var query = dtImport.AsEnumerable()
                .GroupBy(r =>
                        new
                        {
                            PoliceNr = r["PoliceNr"],
                            PROVART = r["PROVART"],
                            Faelligkeit = r["Faelligkeit"],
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
