/*
 * Imports a prepared commission file read with Windows-1252. Its column names already match the
 * internal names, so the mapping is one-to-one. The commission type is taken as given from
 * PROVART. After base normalization, rows without a policy number are removed. Error lines carry
 * name, first name, premium and line of business, in the order of the columns GetFehlerHeader
 * appends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using BJ.DB;

namespace CaldeNex
{
    public class Manuell : ProvImporto
    {
        public Manuell(string Importdatei)
            : base(Importdatei, "Manuell Import Prov-Daten", Encoding.GetEncoding(1252))
        {
            this.FelderMapping = new Dictionary<string, string>()
            {
                     {"PoliceNr","PoliceNr"}
                    ,{"PROVART","PROVART"}
                    ,{"Faelligkeit","Faelligkeit"}
                    ,{"Netto","Netto"}
                    ,{"Beginn","Beginn"}
                    ,{"Name","Name"}
                    ,{"Vorname","Vorname"}
                    ,{"Beitrag","Beitrag"}
                    ,{"Sparte","Sparte"}
            };
        }

        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Name;Vorname;Beitrag;Sparte";
        }

        public override void Fehler(string Nachricht, DataRow r)
        {
            var Name = r.Get<string>("Name");
            var Vorname = r.Get<string>("Vorname");
            var Beitrag = r.Get<string>("Beitrag");
            var Sparte = r.Get<string>("Sparte");
            Fehler($"{Nachricht};{Name};{Vorname};{Beitrag};{Sparte}");
        }

        /// <summary>
        /// Overrides the base recognition: the PROVART cell is returned unchanged, so the file
        /// alone decides the type.
        /// </summary>
        public override string ErkenneProvisionsart(DataRow r)
        {
            return r.Get<string>("PROVART");
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            // A DBNull cell turns into "" through ToString, so rows whose policy number is missing
            // are dropped along with rows whose policy number is empty.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));
        }
    }
}
