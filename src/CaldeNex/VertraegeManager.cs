/*
 * Loads the contracts of the mandants returned by Mandant.EigeneMandanten into a DataTable and
 * links a given Vertrag to one of them. LoadVertraege queries the database, filters every police
 * number with AllowedChars, runs the caller's normalisations on the table, and then fills
 * VertraegeLookup from the result. Erkennen filters the incoming police number the same way and
 * picks a status filter from VertragsstatusVerhalten. It finds the first matching lookup entry,
 * fetches that row from dt by ID and copies it into the Vertrag through RowToVertrag. dt and
 * VertraegeLookup are the shared state, so LoadVertraege has to run before Erkennen can find
 * anything.
 */
using System;
using System.Data;
using System.Collections.Generic;
using BJ.DB;
using Alnolin.DBSpecial.Helper;
using BJ.Sys;
using BJ.Collections;
using System.Linq;

namespace CaldeNex
{
    public class VertraegeManager
    {
        #region Properties ==========================
        /// <summary>
        /// Alle in Policennummern erlaubt zeichen
        /// </summary>
        protected static char[] AllowedChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".ToCharArray();


        /// <summary>
        /// Maps each of the six VertragsstatusVerhalten values to a display label; every enum
        /// member has an entry.
        /// </summary>
        public static Dictionary<VertragsstatusVerhalten, string> BeschreibungVertragsstatusVerhalten = new Dictionary<VertragsstatusVerhalten, string>(){
            {VertragsstatusVerhalten.Antrag, "Antrag"},
            {VertragsstatusVerhalten.Vertrag, "Vertrag"},
            {VertragsstatusVerhalten.AntragVertrag, "Antrag/Vertrag"},
            {VertragsstatusVerhalten.AntragPoliciert, "Antrag/Policiert"},
            {VertragsstatusVerhalten.NichtAntragPoliciert, "Nicht Antrag/Policiert"},
            {VertragsstatusVerhalten.Ignorieren, "Ignorieren"},
        };

        /// <summary>
        /// Holds the rows of the most recent LoadVertraege and stays null until then; Erkennen
        /// reads the full row from it by ID.
        /// </summary>
        protected DataTable dt;

        /// <summary>
        /// Each entry is (PoliceNr, Status, ID) taken from dt after the normalisations, so matching
        /// uses the normalised police number and the raw Status text, not StatusGruppe.
        /// </summary>
        private List<(string PolicenNr, string StatusBez, decimal ID)> VertraegeLookup = new();


        #endregion Properties ==========================

        #region Enums ==========================
        /// <summary>
        /// Wie soll bei Erkennung mit diesem Status verfahren werden?
        /// - Antrag: Normal doppeltgeführt als Antrag
        /// - Vertrag: Normal doppeltgeführt als Vertrag
        /// - AntragVertrag: Beide Status haben promt
        /// - Ignorieren!!!
        /// </summary>
        public enum VertragsstatusVerhalten
        {
            Antrag,
            Vertrag,
            AntragVertrag,
            AntragPoliciert,
            /// <summary>
            /// In Erkennen this value, and any value not listed in the switch, applies no status
            /// filter, so the first police-number match wins.
            /// </summary>
            Ignorieren,
            /// <summary>
            /// Inverts AntragPoliciert: a row matches only if its status is neither Antrag nor
            /// Policiert.
            /// </summary>
            NichtAntragPoliciert
        }
        #endregion Enums ==========================

        #region Methodes ==========================
        /// <summary>
        /// Vertragsdaten aus dem Abrechnungsystem holen um sie im Workset für den Erkennungsvorgang einzubinden
        /// </summary>
        /// <param name="normalisierungen">Wird diesen Funktion gereicht um die Daten zu die z.B. Policennummern zu normalisieren</param>
        public virtual void LoadVertraege(decimal mandantenID, List<Action<DataTable>> normalisierungen)
        {
            // Lazily evaluated; it is enumerated only when Concatenate writes the IDs into the IN
            // list below.
            var eigeneMandanten =
                    Mandant.EigeneMandanten(mandantenID).Select(m => m.ID);


            // Only status rows valid at the server's current time are joined, and empty or NULL
            // police numbers are excluded. A contract with several current status rows or several
            // KundenPersonen entries yields several rows. KB1_IsRegionalbestand is 1 when the
            // customer's Mitarbeiter has Taetigkeit 'Regionalbestand' and 0 otherwise.
            string strSQL = @"
        SELECT v.ID, v.Policenummer AS PoliceNr, Antragsnummer, Antragsdatum, IsNull(Vermittlerprozente, 0) As VermProz, Einheiten, vs.Status, vi.Gruppe AS StatusGruppe,
        vn.Name AS VN_Name, vn.Vorname AS VN_Vorname, v.Zahlweise, v.Mandanten, v.Mitarbeiter2 AS AV2, kb1.ID AS KB1,
        v.Produkte AS Produkt, kp.KundenID, av1.Status As AV1Status, (
          SELECT CASE WHEN m1.Taetigkeit = 'Regionalbestand' THEN 1 ELSE 0 END FROM Mitarbeiter AS m1 WHERE m1.ID = kb1.ID
        ) AS KB1_IsRegionalbestand
        FROM Vertraege AS v
        JOIN Vertragsstatus AS vs ON vs.Vertraege = v.ID
            AND GETDATE() BETWEEN vs.Datum AND vs.Gueltigbis
        JOIN Vertragsstati AS vi ON vi.Art = vs.Status
        JOIN Person AS vn ON vn.ID = v.Person
        JOIN KundenPersonen AS kp ON kp.PersonID = vn.ID 
        JOIN Kunden AS vnK ON vnK.ID = kp.KundenID
        JOIN Mitarbeiter AS kb1 ON kb1.ID = vnK.Mitarbeiter
        JOIN Mitarbeiter AS av1 ON av1.ID = v.Mitarbeiter
        WHERE 1=1
        AND v.Policenummer IS NOT NULL 
        AND v.Policenummer != '' 
        AND v.Mandanten IN (" + eigeneMandanten.Concatenate<decimal>(",") + ")";


            // The connection is disposed right after Fill, and dt keeps the loaded rows.
            using (var Connection = ConnectionManager.GetConnection(null, null, null))
            {
                dt = Connection.Fill(strSQL);
            }





            //Policennummern auf unseren Filter normalisieren
            foreach (DataRow row in dt.Rows)
            {
                // Runs before the caller's normalisations, so each of those actions already sees
                // filtered police numbers.
                row["PoliceNr"] = row["PoliceNr"].ToString().Filter(AllowedChars);
            }


            //Normalisierungen durchführen
            normalisierungen?.ForEach(n => n.Invoke(dt));

            // Add Vertrag; a new load replaces the lookup of the previous one.
            VertraegeLookup.Clear();
            // Built after the normalisations so the lookup matches whatever they changed in
            // PoliceNr or Status; Clear above keeps entries from an earlier load out of it.
            foreach (DataRow row in dt.Rows) {
                VertraegeLookup.Add((row["PoliceNr"].ToString(), row["Status"].ToString(), row.fd("ID")));
            }

        }


        /// <summary>
        /// Den Datensatz suchen der hinter dem Vertrag steht, 
        /// eine Erkennung ist nur hilfreich wenn es eine eindeutige Zuordnung gibt
        /// </summary>
        public virtual void Erkennen(Vertrag v, VertragsstatusVerhalten vv)
        {
            // Return human readable error
            if (string.IsNullOrEmpty(v.Policenummer))
                throw new InvalidOperationException("Ohne Policennummer kann keine Erkennung stattfinden!");

            // The filter passes a status when StatusFilterNotIn differs from
            // StatusFilter.Contains(status). With NichtAntragPoliciert (true): "Vertrag" gives
            // Contains false, and true != false passes it; "Antrag" gives true != true and is
            // rejected. With Antrag (false): "Antrag" gives false != true and passes.
            var (StatusFilterNotIn, StatusFilter) = vv switch
            {
                VertragsstatusVerhalten.Antrag => (false, new[] { "Antrag" }),
                VertragsstatusVerhalten.Vertrag => (false, new[] { "Vertrag" }),
                VertragsstatusVerhalten.AntragVertrag => (false, new[] { "Antrag", "Vertrag" }),
                VertragsstatusVerhalten.AntragPoliciert => (false, new[] { "Antrag", "Policiert" }),
                VertragsstatusVerhalten.NichtAntragPoliciert => (true, new[] { "Antrag", "Policiert" }),
                _ => (false, (string[]?)null) // Ignorieren: kein Filter → erste PoliceNr-Übereinstimmung
            };

            string strPolicenummer = v.Policenummer.Filter(AllowedChars);

            // Reset first so a failed match leaves 0, even on a Vertrag that an earlier call had
            // recognised.
            v.Erkennung = 0;

            // A null dt makes the comparison false, so calling this before LoadVertraege returns
            // quietly with Erkennung 0.
            if (dt?.Rows.Count > 0 && VertraegeLookup.Count > 0) {
                // When several entries match, the first in query order is taken, and other matches
                // are not checked.
                var treffer = VertraegeLookup
                    .Where(vl => vl.PolicenNr == strPolicenummer && (StatusFilter == null || StatusFilterNotIn != StatusFilter.Contains(vl.StatusBez)))
                    .FirstOrDefault();


                // With no match FirstOrDefault returns the default tuple, whose ID is 0, so the ID
                // > 0 test below separates a hit from a miss.
                var (PolicenNr, StatusBez, ID) = treffer;


                if (ID > 0) {
                    // If one contract has several rows in dt, the first row with that ID is
                    // copied.
                    var dr = dt.Select($"ID = {ID}").FirstOrDefault();
                    if (dr != null) {
                        v.Erkennung = 1;
                        // This overwrites the Vertrag's fields with the stored values, including
                        // Policenummer, which becomes the normalised number from dt.
                        RowToVertrag(dr, v);
                    }
                }
            }
        }

        

        /// <summary>
        /// Copies the query columns into the Vertrag and does nothing when either argument is null.
        /// VermProz falls back to 0 and AV2 may stay null; the fund subclass extends this with WKN
        /// and ISIN.
        /// </summary>
        protected virtual void RowToVertrag(DataRow row, Vertrag v)
        {
            if (v != null && row != null)
            {
                v.ID = row.Get<decimal>("ID");
                v.Mandant = row.Get<decimal>("Mandanten");
                v.Policenummer = row["PoliceNr"].ToString();
                v.Antragsnummer = row["Antragsnummer"].ToString();
                v.Antragsdatum = row.Get<DateTime>("Antragsdatum");
                v.VermProz = row.Get<decimal>("VermProz", 0);
                v.StatusGruppe = row["StatusGruppe"].ToString();
                v.VN_Name = row["VN_Name"].ToString();
                v.VN_Vorname = row["VN_Vorname"].ToString();
                v.Zahlweise = row["Zahlweise"].ToString();
                v.Einheiten = row.Get<decimal>("Einheiten");
                v.KB1 = row.Get<decimal>("KB1");
                v.AV2 = row.Get<decimal?>("AV2", null);
                v.Produkt = row.Get<decimal>("Produkt");
                v.KundenID = row.fd("KundenID");
                v.AV1Status = row["AV1Status"].ToString();
                v.KB1_IsRegionalbestand = row.Get<bool>("KB1_IsRegionalbestand");
            }
        }
        #endregion Methodes ==========================
    }

}
