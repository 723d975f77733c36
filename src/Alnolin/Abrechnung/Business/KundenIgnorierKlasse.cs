/*
 * Loads the IDs of every customer flagged SGIgnorieren=1 once, when an instance is constructed,
 * then answers membership checks from that snapshot. Flags changed in the database afterwards are
 * not seen until a new instance is built.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using BJ.DB;

namespace Alnolin.Abrechnung.Business
{
    #region Spezielle Alte Ausgeschiedene Kunden
    public class KundenIgnorierKlasse
    {
        List<decimal> IgnoreIDs;
        public KundenIgnorierKlasse(DbConnection Connection)
        {
            string SQLCheckifIgnore = @"SELECT k.ID FROM Kunden k WHERE k.SGIgnorieren=1";

            IgnoreIDs = Connection.ExecuteList<decimal>(SQLCheckifIgnore);
        }


        public bool IsIgnore(decimal KundenID)
        {
            // List.Contains scans the list in order, so each call takes time proportional to the
            // number of flagged customers.
            return IgnoreIDs.Contains(KundenID);
        }
    }
    #endregion
}
