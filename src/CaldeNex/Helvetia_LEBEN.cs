/*
 * Helvetia import with a different heading layout and with policy numbers stripped of leading
 * zeros. It removes three more trailing rows on top of the two the base class already drops.
 */
using System.Data;

namespace CaldeNex
{
    public class Helvetia_LEBEN : Helvetia
    {
        public Helvetia_LEBEN(string Importdatei) : base(Importdatei) 
        {
            Zeile = ";Versicherungsnehmer;Versicherungs-Schein-Nr.;;;;Abrechnungszeitraum von;;Verguetungsgrundlage;;Verguetung;;";
        }

        protected override void Normalize(DataTable dt)
        {
            base.Normalize(dt);
            foreach (DataRow r in dt.Rows)
            {
                // For example "000123" becomes "123".
                r["PoliceNr"] = r["PoliceNr"].ToString().TrimStart('0');
            }

            if (dt.Rows.Count >= 3)
            {
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
                dt.Rows.RemoveAt(dt.Rows.Count - 1);
            }
        }
    }
}
