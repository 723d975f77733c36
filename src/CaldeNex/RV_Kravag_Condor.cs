/*
 * Imports RV_Kravag_Condor provision data with the base class's default encoding. It builds each
 * policy number from the ag column plus the zero-padded vsnr, and sums amounts per policy and due
 * date. Failed rows are reported with holder name and amount.
 */
using System.Data;

using BJ.DB;

namespace CaldeNex
{
    public class RV_Kravag_Condor : ProvImporto
    {
        public RV_Kravag_Condor(string Importdatei) : base(Importdatei, "RV_Kravag_Condor Import Prov") 
        {
            FelderMapping = new()
            {
                 {"beg_wirk_dat","Faelligkeit"},
                 {"prov_art","PROVART"},
                 {"prov_betr","Netto"},
                 {"vn_name","VN_Name"},
                 {"vsnr","PoliceNr"},
            };
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);

            foreach (DataRow r in dt.Rows)
            {
                string policeNr = r["PoliceNr"].ToString()!;
                string ag = r["ag"].ToString()!;

                // Pads the number to nine digits behind the ag prefix: ag "12" with "34567" gives
                // "12000034567". A number longer than nine characters makes new string throw.
                r["PoliceNr"] = ag + new string('0', 9 - policeNr.Length) + policeNr;
            }
        }
        public override string GetFehlerHeader()
        {
            return base.GetFehlerHeader() + ";Versicherungsnehmer;Betrag";
        }
        public override void Fehler(string Nachricht, DataRow r)
        {
            var VN = r.Get<string>("VN_Name", "");
            var Betrag = r.Get<string>("Netto", "");

            Fehler($"{Nachricht};{VN};{Betrag}");
        }
        protected override IEnumerable<MyGroupedData> GetGroupedData()
        {
            // Unlike Helvetia, PROVART is not part of the key, so rows of different provision
            // types for one policy and due date merge into a single Netto sum.
            var groupedData = dtImport.AsEnumerable()
           .GroupBy(r => new//Nach VS-Schein-Nr
           {
               PoliceNr = r["PoliceNr"],
               Faelligkeit = r["Faelligkeit"],
           })
           .Select(g => new MyGroupedData()
           {
               Rows = g.ToList(),
               Netto = g.Sum(z => z.Get<decimal>("Netto"))
           });

            return groupedData;

        }
    }
}
