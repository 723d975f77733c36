/*
 * Fund-contract variant: the constructor's DataTable, which needs PoliceNr, ISIN and WKN columns,
 * is bulk-copied into the session temp table #ProvImport_Lookup. The contract query joins against
 * that table, so only contracts whose police number and product WKN or ISIN appear in the input
 * are loaded. Erkennen matches on police number plus WKN or ISIN through a DataTable.Select
 * expression, and RowToVertrag adds WKN and ISIN. The temp table exists only on the connection
 * that created it, so creation and Fill share one connection. Unlike the base class, loaded police
 * numbers are not filtered and VertraegeLookup is not filled.
 */
using BJ.DB;
using Alnolin.DBSpecial.Helper;
using BJ.Sys;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Linq;
using BJ.Collections;

namespace CaldeNex
{
    public class VertrageManagerFonds : VertraegeManager
    {
        #region Properties ==========================
        /// <summary>
        /// Input rows set through the constructor; CreateTempTable reads their PoliceNr, ISIN and
        /// WKN columns.
        /// </summary>
        protected DataTable Input;
        #endregion Properties ==========================

        #region Methodes ==========================
        public VertrageManagerFonds(DataTable dt)
        {
            Input = dt;
        }


        private void CreateTempTable(DbConnection Connection)
        {

            Dictionary<string, int> ColLenDict = new();
            foreach (DataColumn column in Input.Columns)
            {
                var colName = column.ColumnName;
                // OfType<string> drops DBNull and non-string cells; for "DE12", "AB" and DBNull
                // the maximum is 4.
                var result = Input
                    .AsEnumerable()
                    .Select(row => row[colName])
                    .OfType<string>();

                if (result != null && result.Count() > 0)
                {
                    var maxLength = result.Max(val => val.Length);
                    ColLenDict.Add(colName, maxLength);
                }

            }

            //Create temptable
            var create = @"IF OBJECT_ID('tempdb..#ProvImport_Lookup', 'U') IS NOT NULL DROP TABLE #ProvImport_Lookup; CREATE TABLE #ProvImport_Lookup ( 	ID int PRIMARY KEY IDENTITY(1,1), 	DepotNr varchar({0}), 	Isin varchar({1}), 	Wkn varchar({2})); CREATE INDEX idx1 ON #ProvImport_Lookup(DepotNr); CREATE INDEX idx2 ON #ProvImport_Lookup(Isin); CREATE INDEX idx3 ON #ProvImport_Lookup(Wkn); ";

            // Placeholders take the longest PoliceNr, ISIN and WKN in that order; a longest ISIN
            // of 12 characters gives Isin varchar(12).
            create = string.Format(create, ColLenDict["PoliceNr"], ColLenDict["ISIN"], ColLenDict["WKN"]);

            // The leading drop-if-exists lets a second load on the same connection recreate the
            // table.
            Connection.ExecuteNonQuery(create);
            // The cast requires the connection to be a SqlConnection.
            using (var bc = new SqlBulkCopy(Connection as SqlConnection))
            {
                // Destination ordinals 1 to 3 skip the identity ID column at ordinal 0, mapping
                // PoliceNr to DepotNr, ISIN to Isin and WKN to Wkn.
                bc.ColumnMappings.Add(Input.Columns.IndexOf("PoliceNr"), 1);
                bc.ColumnMappings.Add(Input.Columns.IndexOf("ISIN"), 2);
                bc.ColumnMappings.Add(Input.Columns.IndexOf("WKN"), 3);
                bc.DestinationTableName = "#ProvImport_Lookup";
                bc.WriteToServer(Input);
            }
        }

        public override void LoadVertraege(decimal MandantenID, List<Action<DataTable>> normalisierungen)
        {
            var eigeneMandanten = Mandant.EigeneMandanten(MandantenID).Select(m => m.ID).ToList();


            // The temp table is matched on the raw Policenummer, and the product must share the
            // input's WKN or ISIN. KB1 comes from the contract's own Kunden row, while
            // KB1_IsRegionalbestand is computed for the Mitarbeiter of the person's customer.
            string strSQL = @"
        SELECT v.ID, v.Policenummer AS PoliceNr, Antragsnummer, Antragsdatum, IsNull(Vermittlerprozente, 0) As VermProz, 
        Einheiten, vs.Status, vi.Gruppe AS StatusGruppe, vn.Name AS VN_Name, vn.Vorname AS VN_Vorname, v.Zahlweise, v.Mandanten, 
        p.WKN AS WKN, p.ISIN AS ISIN, v.Mitarbeiter2 AS AV2, k.Mitarbeiter AS KB1,
        v.Produkte AS Produkt, kp.KundenID, av1.Status As AV1Status, (
          SELECT CASE WHEN m1.Taetigkeit = 'Regionalbestand' THEN 1 ELSE 0 END FROM Mitarbeiter AS m1 WHERE m1.ID = kb1.ID
        ) AS KB1_IsRegionalbestand
        FROM Vertraege AS v 
        JOIN Kunden AS k ON k.ID = v.Kunden
        JOIN Person AS vn ON vn.ID = v.Person
        JOIN KundenPersonen kp ON kp.PersonID=vn.ID
        JOIN Kunden AS vnK ON vnK.ID = kp.KundenID
        JOIN Mitarbeiter AS kb1 ON kb1.ID = vnK.Mitarbeiter
        JOIN Vertragsstatus AS vs ON vs.Vertraege = v.ID
          AND GETDATE() BETWEEN vs.Datum AND vs.Gueltigbis
        JOIN Vertragsstati AS vi ON vi.Art = vs.Status
        JOIN #ProvImport_Lookup AS sProv ON sProv.DepotNr = v.Policenummer 
        JOIN Produkte AS p ON p.ID = v.Produkte
          AND (p.WKN = sProv.Wkn OR p.ISIN = sProv.Isin)
        JOIN Mitarbeiter AS av1 ON av1.ID = v.Mitarbeiter
        WHERE v.Mandanten IN  (" + eigeneMandanten.Concatenate<decimal>(",") + ")";


            using (var Connection = ConnectionManager.GetConnection(null, null, null))
            {
                // Must run on this connection before Fill, because #ProvImport_Lookup only exists
                // within this session.
                CreateTempTable(Connection);
                dt = Connection.Fill(strSQL);
            }


            //Normalisierungen durchführen
            normalisierungen?.ForEach(n => n.Invoke(dt));
        }


        /// <summary>
        /// Throws when the police number is empty or the Vertrag is not a VertragFond. It then
        /// builds a Select expression from police number, WKN or ISIN and the status filter, and
        /// copies the first matching row.
        /// </summary>
        public override void Erkennen(Vertrag Vertrag, VertragsstatusVerhalten vv)
        {
            // Return human readable error
            if (string.IsNullOrEmpty(Vertrag.Policenummer))
                throw new ProvImportoException("Ohne Policennummer kann keine Erkennung stattfinden!");

            if (!(Vertrag is VertragFond))
                throw new ProvImportoException("Es wird ein Fondvertrag benötigt.");

            var VertragFond = Vertrag as VertragFond;

            // Same status semantics as the base switch, written as DataTable expression syntax;
            // the default case adds no condition.
            string strStatusFilter;
            switch (vv)
            {
                case VertragsstatusVerhalten.Antrag:
                    strStatusFilter = "Status = 'Antrag'";
                    break;
                case VertragsstatusVerhalten.Vertrag:
                    strStatusFilter = "Status = 'Vertrag'";
                    break;
                case VertragsstatusVerhalten.AntragVertrag:
                    strStatusFilter = "(Status = 'Antrag' OR Status = 'Vertrag')";
                    break;
                case VertragsstatusVerhalten.AntragPoliciert:
                    strStatusFilter = "(Status = 'Antrag' OR Status = 'Policiert')";
                    break;
                case VertragsstatusVerhalten.NichtAntragPoliciert:
                    strStatusFilter = "NOT (Status = 'Antrag' OR Status = 'Policiert')";
                    break;
                default:
                    strStatusFilter = "";
                    break;
            }


            string strPolicenummer = VertragFond.Policenummer.Filter(AllowedChars);
            // Single quotes are doubled so the value stays one string literal in the Select
            // expression; O'X becomes O''X.
            string strWkn = VertragFond.WKN?.Replace("'", "''");
            string strIsin = VertragFond.ISIN?.Replace("'", "''");

            VertragFond.Erkennung = 0;
            // For police number AB12, WKN A0B and the Antrag behaviour this reads "PoliceNr =
            // 'AB12' AND (WKN = 'A0B' OR ISIN = '...') AND Status = 'Antrag'". A null WKN or ISIN
            // turns into ''. dt must already be loaded.
            var dr = dt.Select($"PoliceNr = '{strPolicenummer}' AND (WKN = '{strWkn}' OR ISIN = '{strIsin}') {(string.IsNullOrWhiteSpace(strStatusFilter) ? "" : " AND " + strStatusFilter)}").FirstOrDefault();

            if (dr != null)
            {
                VertragFond.Erkennung = 1;
                RowToVertrag(dr, VertragFond);
            }
        }
        /// <summary>
        /// Needs Vertrag to be a VertragFond, which Erkennen checks before calling. WKN and ISIN
        /// are only set when the row has those columns, and DBNull becomes null.
        /// </summary>
        protected override void RowToVertrag(DataRow row, Vertrag Vertrag)
        {
            base.RowToVertrag(row, Vertrag);
            if (Vertrag != null && row != null)
            {
                var VertragFond = Vertrag as VertragFond;

                if (row.ContainsColumns("WKN"))
                {
                    VertragFond.WKN = row["WKN"] != DBNull.Value ? row["WKN"].ToString() : null;
                }

                if (row.ContainsColumns("ISIN"))
                {
                    VertragFond.ISIN = row["ISIN"] != DBNull.Value ? row["ISIN"].ToString() : null;
                }
            }
        }
        #endregion Methodes ==========================
    }
}
