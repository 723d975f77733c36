/*
 * Imports FriendsProvident provision data from a 1252-encoded file, renaming its columns to the
 * shared names including PROVART. After the base provision normalization it relabels rows of type
 * AC whose Typ column reads Dyn as ACDyn, which keeps them apart from plain AC rows. Failed rows
 * are reported with holder, insured person and amount.
 */
using System.Data;
using System.Text;
using BJ.DB;

namespace CaldeNex
{
    public class FriendsProvident : ProvImporto
    {
        public FriendsProvident(string Importdatei) : base(Importdatei, "FriendsProvident Import Prov", Encoding.GetEncoding(1252)) 
        {
            FelderMapping = new()
            {
                 {"Art","PROVART"},
                 {"VN","VN_Name"},
                 {"VP","VP_Name"},
                 {"VS-Nr.","PoliceNr"},
                 {"Beginn","Beginn"},
                 {"Änderung","Faelligkeit"},
                 {"Courtage","Netto"},
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
        }
        protected override void NormalizeProv(DataTable dt)
        {
            base.NormalizeProv(dt);
            //AC Zeiln mit Typ "Dyn" belegen

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // The PROVART test is exact and case-sensitive, while Typ matches "Dyn", "DYN" or
                // "dyn" alike. Typ has no mapping entry, so the row must carry a column under
                // exactly that name.
                if (dt.Rows[i]["PROVART"].ToString() == "AC" && dt.Rows[i]["Typ"].ToString().Equals("Dyn", StringComparison.InvariantCultureIgnoreCase))
                {
                    dt.Rows[i]["PROVART"] = "ACDyn";
                }
            }
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Versicherteperson;Betrag";
        }
        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get<string>("VN_Name", "");
            var VP = r.Get<string>("VP_Name", "");
            var Betrag = r.Get<string>("Netto", "");

            Fehler($"{Nachricht};{VN};{VP};{Betrag}");
        }
    }
}
