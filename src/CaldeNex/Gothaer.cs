/*
 * Reads a semicolon-separated commission file. PrepareInput removes the file's first row and adds
 * a fixed header that names the fields by their position. Normalize keeps only records of type
 * "400" and strips the agency number out of each policy number. GetGroupedData then sums the net
 * amounts per policy, commission type and due date. Fehler fills the two columns that
 * GetFehlerHeader appends, policyholder and amount, on each error line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using BJ.DB;

namespace CaldeNex
{
    public class Gothaer : ProvImporto
    {
        /// <summary>
        /// A fixed register number, the same for every instance of this importer.
        /// </summary>
        public override string BafinNr
        {
            get { return "5858"; }
        }

        public Gothaer(string Importdatei) : base(Importdatei, "Gothaer Import Prov-Daten")
        {
            // Each key equals its value because the dummy header written in PrepareInput already
            // uses the internal column names.
            this.FelderMapping = new Dictionary<string, string>()
            {
                    {"Satzart","Satzart"}
                    ,{"PoliceNr","PoliceNr"}
                    ,{"GESCH-AGT","GESCH-AGT"}
                    ,{"Faelligkeit","Faelligkeit"}
                    ,{"Netto","Netto"}
                    ,{"PROVART","PROVART"}
                    ,{"VN_Name","VN_Name"}
            };
        }

        protected override void PrepareInput()
        {
            base.PrepareInput();

            RemoveFirstRow(Source, Encoding);

            // Each name sits at its field's position in the record, so Satzart is the first field
            // and PoliceNr the fifth. Empty slots between the semicolons are fields that get no
            // usable name.
            string dummyHeaderZeile = "Satzart;;;;PoliceNr;;GESCH-AGT;;;;Faelligkeit;;;;;;;;;;;;;Netto;;;;VN_Name;;;;;;;;PROVART;;;;";
            AddDummyHeaderZeile(Source, Encoding, dummyHeaderZeile);
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            // The whole cell object is compared, so a row is kept only when it holds the string
            // "400".
            dt.RemoveRows(r => "400".Equals(r["Satzart"]) == false);

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // The agency number is taken out of the policy number wherever it appears, so the
                // same contract matches across agencies; without one the policy number stays as it is.
                if (dt.Rows[i]["GESCH-AGT"].ToString() != "")
                    dt.Rows[i]["PoliceNr"] = dt.Rows[i]["PoliceNr"].ToString().Replace(dt.Rows[i]["GESCH-AGT"].ToString(), "");
            }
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
        /// Rows for the same policy and commission type but different due dates stay in separate
        /// groups. Each group keeps all of its rows, and its Netto is their decimal sum.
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
