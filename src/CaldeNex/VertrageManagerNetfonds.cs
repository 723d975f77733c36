/*
 * Matches Netfonds commission import rows to fund contracts of the client's own tenants, then
 * looks up single contracts in that result. LoadVertraege copies the import table Input into a
 * connection-local lookup table, runs three matching passes over it in SQL, and keeps the combined
 * rows in dt. Erkennen filters dt in memory and fills a VertragFond from the first hit.
 * LoadVertraege must therefore run before Erkennen. Every SQL step must share one connection,
 * because the temporary tables exist only there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using Alnolin.DBSpecial.Helper;
using BJ.Sys;

namespace CaldeNex
{
  /// <summary>
  /// Für den allgemeinen Datenhaushalt im Fond Import für Netfonds
  /// </summary>
  public class VertrageManagerNetfonds : VertrageManagerFonds
  {
    #region Konstruktoren

    /// <summary>
    /// The base constructor keeps the table in Input, which LoadVertraege bulk copies.
    /// </summary>
    public VertrageManagerNetfonds(DataTable dt)
      : base(dt)
    {
    }

    #endregion

    #region Parameter für abgeleitete 

        /// <summary>
        /// The normalisations run on dt in list order after the connection is closed; a null list
        /// is skipped.
        /// </summary>
        public override void LoadVertraege(decimal MandantenID, List<Action<DataTable>> normalisierungen)
        {
            IEnumerable<decimal> mids = Alnolin.DBSpecial.Helper.Mandant.EigeneMandanten(MandantenID).Select(m => m.ID);

            // Three passes, each only for depots still unmatched. #t1 matches the depot number to
            // the policy number, for one fixed Gesellschaften value. #t2 matches surname, first
            // name (equal or contained) and a WKN from the product or from the contract's
            // investment lines. #t3 matches policy numbers formed from depot and WKN, or a policy
            // number starting with the depot number when the product WKN agrees. Only #t1 filters
            // on Gesellschaften. The union keeps contracts whose current status group is Antrag or
            // Vertrag, and renames columns to what Vertrag.Load and Erkennen read.
            string qLoadVB =
      @"
      SELECT DISTINCT v.ID, v.Einheiten, v.Policenummer, v.Antragsnummer, v.Antragsdatum, v.Vermittlerprozente, v.Zahlweise, n.Wkn, n.Vorname, n.Nachname, n.DepotNr, v.Mandanten, n.Beitrag, v.Produkte
      INTO #t1 
      FROM Vertraege v 
      INNER JOIN Person p ON p.ID = v.Person 
      INNER JOIN #Netfonds_ProvImport_Lookup n ON n.DepotNr = v.Policenummer
      WHERE v.Gesellschaften IN (17227) AND v.Mandanten IN (SELECT VID FROM #EigeneMandanten);

      SELECT DISTINCT v.ID, v.Einheiten, v.Policenummer, v.Antragsnummer, v.Antragsdatum, v.Vermittlerprozente, v.Zahlweise, n.Wkn, n.Vorname, n.Nachname, n.DepotNr, v.Mandanten, n.Beitrag, v.Produkte
      INTO #t2 
      FROM Vertraege v INNER JOIN Person p ON p.ID = v.Person 
        INNER JOIN #Netfonds_ProvImport_Lookup n ON n.Nachname = p.NAME 
          AND (
            (p.Vorname = n.Vorname) OR
            (p.Vorname LIKE '%' + n.Vorname + '%')
          )
          AND n.Wkn IN ( 
            SELECT Wkn FROM Produkte pr WHERE pr.ID = v.Produkte 
            UNION 
            SELECT WKN FROM SparteInvestment i WHERE i.Vertraege = v.ID 
          ) 
      WHERE NOT n.DepotNr IN(SELECT DepotNr FROM #t1) AND v.Mandanten IN (SELECT VID FROM #EigeneMandanten);

      SELECT DISTINCT v.ID, v.Einheiten, v.Policenummer, v.Antragsnummer, v.Antragsdatum, v.Vermittlerprozente, v.Zahlweise, n.Wkn, n.Vorname, n.Nachname, n.DepotNr, v.Mandanten, n.Beitrag, v.Produkte
      INTO #t3 
      FROM Vertraege v INNER JOIN Produkte p ON p.ID = v.Produkte 
        INNER JOIN #Netfonds_ProvImport_Lookup n ON 
          (v.Policenummer = n.DepotNrWkn) OR 
          (v.Policenummer = n.DepotNrIFWkn) OR 
          (n.Wkn = p.WKN AND LEN(v.Policenummer) >= LEN(n.DepotNr) AND LEFT(v.Policenummer, LEN(n.DepotNr)) = n.DepotNr) 
      WHERE NOT n.DepotNr IN(SELECT DepotNr FROM #t1) 
      AND  NOT n.DepotNr IN(SELECT DepotNr FROM #t2) AND v.Mandanten IN (SELECT VID FROM #EigeneMandanten);
     
      SELECT DISTINCT a.ID, a.Einheiten, a.DepotNr AS nDepotnummer, a.Wkn AS nWkn, a.Vorname AS nVorname, a.Nachname AS nNachname, 
      a.Policenummer AS PoliceNr, a.Antragsnummer, a.Antragsdatum, ISNULL(a.Vermittlerprozente, 0) AS VermProz, vs.Status, vi.Gruppe AS StatusGruppe,
      a.Nachname AS VN_Name, a.Vorname AS VN_Vorname, a.Zahlweise, a.Wkn AS ProduktWkn, a.Mandanten, v.Mitarbeiter2 AS AV2, k.Mitarbeiter AS KB1, a.Produkte As Produkt, 
      kp.KundenID, av1.Status As AV1Status, (SELECT CASE WHEN m1.Taetigkeit = 'Regionalbestand' THEN 1 ELSE 0 END FROM Mitarbeiter AS m1 WHERE m1.ID = k.Mitarbeiter) AS KB1_IsRegionalbestand
      FROM( 
        SELECT * FROM #t1 
        UNION 
        SELECT * FROM #t2 
        UNION 
        SELECT * FROM #t3 
      ) As a
      JOIN Vertragsstatus AS vs ON vs.Vertraege = a.ID
        AND GETDATE() BETWEEN vs.Datum AND vs.Gueltigbis
      JOIN Vertragsstati AS vi ON vi.Art = vs.Status
      JOIN Vertraege AS v ON v.ID = a.ID
      JOIN Kunden AS k ON k.ID = v.Kunden
      JOIN KundenPersonen kp ON kp.PersonID=v.Person
      JOIN Mitarbeiter AS av1 ON av1.ID = v.Mitarbeiter
      WHERE vi.Gruppe IN ('Antrag', 'Vertrag')
      -- Wird aktuell nicht berücksichtigt, da die Daten in Alnolin schlecht gepflegt sind.
      --AND a.Beitrag = v.Beitrag
      ORDER BY a.DepotNr ASC, StatusGruppe ASC;

      DROP TABLE #t1, #t2, #t3;";


      // The lookup table is local (#) to this connection, so imports in other sessions keep their
      // own. Any leftover copy is dropped before it is recreated. Column widths are filled in by
      // string.Format below.
      string qCreateVLookUp = "IF OBJECT_ID('tempdb..#Netfonds_ProvImport_Lookup', 'U') IS NOT NULL DROP TABLE #Netfonds_ProvImport_Lookup; CREATE TABLE #Netfonds_ProvImport_Lookup ( \tID int PRIMARY KEY IDENTITY(1,1), \tDepotNr varchar({0}), \tWkn varchar({1}), \tVorname varchar({2}), \tNachname varchar({3}),  DepotNrWkn varchar({4}),  DepotNrIFWkn varchar({5}),  Beitrag varchar(100)); CREATE INDEX idx1 ON #Netfonds_ProvImport_Lookup(DepotNr); CREATE INDEX idx2 ON #Netfonds_ProvImport_Lookup(Wkn); CREATE INDEX idx3 ON #Netfonds_ProvImport_Lookup(DepotNrWkn); CREATE INDEX idx4 ON #Netfonds_ProvImport_Lookup(DepotNrIFWkn); CREATE INDEX idx5 ON #Netfonds_ProvImport_Lookup(Beitrag);";
      // The bulk-copy mappings below show the Input ordinals: depot number 0, surname 1, first
      // name 2, WKN 3. Max throws InvalidOperationException when a column holds no string value,
      // for example when Input is empty.
      List<int> maxwidth = Enumerable.Range(0, 4).Select(col => Input.AsEnumerable().Select(row => row[col]).OfType<string>().Max(val => val.Length)).ToList();
      // These composite widths are the sums of the widths of columns 0 and 3. For example, widths
      // 10 and 6 give 16 for DepotNrWkn and 18 (16 + 2) for DepotNrIFWkn.
      maxwidth.Add(maxwidth[0] + maxwidth[3]);
      maxwidth.Add(maxwidth[0] + maxwidth[3] + 2);
      // The placeholders follow the CREATE TABLE order DepotNr, Wkn, Vorname, Nachname, so the
      // widths are taken as 0, 3, 2, 1 rather than in input order.
      qCreateVLookUp = string.Format(qCreateVLookUp, maxwidth[0], maxwidth[3], maxwidth[2], maxwidth[1], maxwidth[4], maxwidth[5]);


            using (DbConnection cnn = ConnectionManager.GetConnection())
            {
                cnn.ExecuteNonQuery(qCreateVLookUp);
                // Each pass takes only contracts of the client's own tenants.
                cnn.Inject(mids, "#EigeneMandanten");

                // SqlBulkCopy needs the connection as a SqlConnection; the cast gives null for any
                // other provider.
                using (var bc = new SqlBulkCopy(cnn as SqlConnection))
                {

                    // Destination ordinal 0 is the identity column and is left for the server to
                    // fill. DepotNrWkn and DepotNrIFWkn are not filled by this copy but below.
                    bc.ColumnMappings.Add(0, 1);
                    bc.ColumnMappings.Add(3, 2);
                    bc.ColumnMappings.Add(2, 3);
                    bc.ColumnMappings.Add(1, 4);
                    // Input column 6 carries the contribution into Beitrag, which has a fixed
                    // varchar(100) width.
                    bc.ColumnMappings.Add(6, 7);


                    bc.DestinationTableName = "#Netfonds_ProvImport_Lookup";
                    //Daten übertragen
                    bc.WriteToServer(Input);
                }
                // The composite policy numbers that #t3 compares: depot number and WKN, with "IF" between.
                cnn.ExecuteNonQuery("UPDATE #Netfonds_ProvImport_Lookup SET DepotNrWkn = CONCAT(DepotNr, Wkn), DepotNrIFWkn = CONCAT(DepotNr, 'IF', Wkn)");

                // The result replaces dt. The batch drops its three work tables, while the lookup
                // table lives until the connection closes.
                dt = cnn.Fill(qLoadVB);
            }

            normalisierungen?.ForEach(n => n(dt));
        }

        #endregion

        #region Überschriebene Methoden

        /// <summary>
        /// Throws ProvImportoException when the policy number is empty or the contract is not a
        /// VertragFond. Erkennung ends at 1.0 on a hit and 0 otherwise.
        /// </summary>
        public override void Erkennen(Vertrag Vertrag, VertraegeManager.VertragsstatusVerhalten vv)
    {
      if(string.IsNullOrEmpty(Vertrag.Policenummer))
      {
        throw new ProvImportoException("Ohne Policennummer kann keine Erkennung stattfinden!");
      }

      if (!(Vertrag is VertragFond))
      {
        throw new ProvImportoException("Es wird ein Fondvertrag benötigt.");
      }

      string v_status;
      // Builds an extra DataTable filter on the Status column. For example, AntragVertrag appends
      // " AND (Status = 'Antrag' OR Status = 'Vertrag')", and any unlisted value adds no status
      // condition.
      switch (vv)
      {
        case VertraegeManager.VertragsstatusVerhalten.Antrag:
          v_status = "Status = 'Antrag'";
          break;
        case VertraegeManager.VertragsstatusVerhalten.Vertrag:
          v_status = "Status = 'Vertrag'";
          break;
        case VertraegeManager.VertragsstatusVerhalten.AntragVertrag:
          v_status = "(Status = 'Antrag' OR Status = 'Vertrag')";
          break;
        case VertraegeManager.VertragsstatusVerhalten.AntragPoliciert:
          v_status = "(Status = 'Antrag' OR Status = 'Policiert')";
          break;
        case VertraegeManager.VertragsstatusVerhalten.NichtAntragPoliciert:
          v_status = "NOT (Status = 'Antrag' OR Status = 'Policiert')";
          break;
        default:
          v_status = "";
          break;
      }

      VertragFond vf = Vertrag as VertragFond;
      // The policy number is reduced to the characters in AllowedChars before it is compared with
      // nDepotnummer.
      string pn = vf.Policenummer.Filter(AllowedChars, BJ.Sys.StringEx.FilterMode.Keep);
      
      vf.Erkennung = 0;
      // Single quotes are doubled to escape them inside DataTable.Select literals. A null name or
      // WKN becomes an empty literal, which matches only empty values. The names compared are
      // those from the import file, which the query renames to nNachname and nVorname.
      DataRow d = dt.Select($"nDepotnummer = '{pn?.Replace("'", "''")}' AND nNachname = '{vf.VN_Name?.Replace("'", "''")}' AND nVorname = '{vf.VN_Vorname?.Replace("'", "''")}' AND nWkn = '{vf.WKN?.Replace("'", "''")}' {(string.IsNullOrWhiteSpace(v_status) ? "" : " AND " + v_status)}").FirstOrDefault();
      if (d != null)
      {
        vf.Erkennung = 1.0;
        RowToVertrag(d, vf);
      }
    }

    protected override void RowToVertrag(DataRow row, Vertrag Vertrag)
    {
      base.RowToVertrag(row, Vertrag);

      if(Vertrag != null && row != null)
      {
        VertragFond vf = (VertragFond)Vertrag;
        // Runs after the base copy, so the WKN comes from the matched import row's ProduktWkn.
        vf.WKN = row["ProduktWkn"].ToString();
      }
    }

    #endregion
  }
}
