using System.Data;
using System.Data.Common;
using BJ.DB;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Ein Mandant (Zeile der Tabelle Mandanten).
    /// </summary>
    public class Mandant
    {
        public decimal ID { get; private set; }

        /// <summary>
        /// Der Mandant selbst und alle Mandanten, deren Holding er ist.
        /// </summary>
        public static IEnumerable<Mandant> EigeneMandanten(decimal mandantenID)
        {
            using DbConnection connection = ConnectionManager.GetConnection();
            DataTable dt = connection.Fill("SELECT ID FROM Mandanten WHERE ID = @ID OR Holding = @ID", "@ID", mandantenID);
            return dt.AsEnumerable().Select(r => new Mandant { ID = r.fd("ID") }).ToList();
        }
    }
}
