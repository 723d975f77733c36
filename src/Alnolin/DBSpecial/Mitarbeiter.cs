using System.Data;
using System.Data.Common;
using BJ.DB;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Ein Mitarbeiter (Zeile der Tabelle Mitarbeiter).
    /// </summary>
    public class Mitarbeiter
    {
        public decimal MitarbeiterID { get; private set; }

        /// <summary>
        /// Lädt die Mitarbeiter mit den angegebenen IDs; ohne IDs alle Mitarbeiter.
        /// </summary>
        public static List<Mitarbeiter> Load(params decimal[] ids)
        {
            using DbConnection connection = ConnectionManager.GetConnection();
            string sql = "SELECT ID FROM Mitarbeiter";
            if (ids.Length > 0)
            {
                // The IDs go into a temp table of this connection, so any number of them fits.
                connection.Inject(ids.Distinct(), "#MitarbeiterIDs");
                sql += " WHERE ID IN (SELECT VID FROM #MitarbeiterIDs)";
            }
            DataTable dt = connection.Fill(sql);
            return dt.AsEnumerable().Select(r => new Mitarbeiter { MitarbeiterID = r.fd("ID") }).ToList();
        }
    }
}
