/*
 * Imports commission data with D_-prefixed columns, passing no encoding to the base constructor.
 * Normalize appends the trimmed amendment reason to each trimmed commission type. It then drops
 * rows whose ProvDaten value, taken from D_Name1, is empty. Error lines add policyholder and
 * amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using BJ.DB;

namespace CaldeNex
{
    public class StandardLife : ProvImporto
    {
        public StandardLife(string Importdatei)
            : base(Importdatei, "StandardLife Import Prov-Daten")
        {
            this.FelderMapping = new Dictionary<string, string>()
            {
                    {"D_Name1","ProvDaten"}
                    ,{"D_PoliceNr","PoliceNr"}
                    ,{"D_VersNehmer","VN_Name"}
                    ,{"D_Provision","Netto"}
                    ,{"D_Faelligkeit","Faelligkeit"}
                    ,{"D_VersBeginn","Beginn"}
                    ,{"D_PTyp","PROVART"}
                    ,{"D_Nachtragsanlass","D_Nachtragsanlass"}
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            foreach (var dr in dt.Rows.OfType<DataRow>())
            {
                // For example a type "AP " with a reason " X" becomes "APX"; when the reason is
                // empty, the type is only trimmed.
                dr["PROVART"] = dr["PROVART"].ToString().Trim() + dr["D_Nachtragsanlass"].ToString().Trim();
            }

            // Runs after the PROVART pass. A DBNull ProvDaten also turns into "" through ToString,
            // so such rows are removed too.
            dt.RemoveRows(r => string.IsNullOrEmpty(r["ProvDaten"].ToString()));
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
    }



}
