/*
 * Supplies per-contract constants and computes formula factors. Contract constants come from one
 * row per VertragsID in VertragsKonstanten. They are held in a static list cache for up to four
 * minutes under a lock and can be overlaid with values from a Freigabe. The factor pass reads
 * Provisionsformel rows changed since their last factor and upper-cases each VertragsKonstanten
 * column name found in Eingang and Ausgang. It then computes the factors in parallel and writes
 * all results back in one bulk update through a session temp table on the same connection.
 */
using BJ.Collections;
using BJ.DB;
using BJ.Mathematik;
using Microsoft.Data.SqlClient;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Text.RegularExpressions;
namespace Alnolin.Abrechnung.Business
{
    public class Helper
    {
        /// <summary>
        /// Cache lifetime is 4 * 60 = 240 seconds; entries whose Update lies more than this before
        /// the current call's time are purged at the start of ErmittleAlleKonstanten.
        /// </summary>
        const int MAX_CACHE_SECONDS = 4 * 60;
        /// <summary>
        /// Looks up one contract through the cached ErmittleAlleKonstanten and returns null when no
        /// VertragsKonstanten row exists for it; otherwise it returns a new dictionary overlaid
        /// with the Freigabe keys, so the cached dictionary itself is not modified.
        /// </summary>
        public static Dictionary<string, string> ErmittleKonstanten(DbConnection Connection, decimal VertragsID, Freigabe freigabe=null)
        {
            Dictionary<decimal, Dictionary<string, string>> alleVertragsKonstanten = ErmittleAlleKonstanten(Connection, new ap<decimal>(VertragsID));
            Dictionary<string, string> vertragskonstanten;

            if (!alleVertragsKonstanten.TryGetValue(VertragsID, out vertragskonstanten))
                return null;

            return ErgaenzeFreigabeKonstanten(vertragskonstanten, freigabe);

        }

        /// <summary>
        /// Ergänzt übergebener Wörterbuch (typischerweise Vertragskonstanten) um Freigabe-Keys.
        /// </summary>
        /// <param name="vertragskonstanten"></param>
        /// <param name="freigabe"></param>
        /// <returns></returns>
        internal static Dictionary<string, string> ErgaenzeFreigabeKonstanten(Dictionary<string, string> vertragskonstanten, Freigabe freigabe)
        {
            // Null input yields null rather than a dictionary holding only Freigabe keys.
            if (vertragskonstanten == null)
                return null;


            // Copies with the source's comparer, so key matching behaves as in the contract
            // dictionary, and the caller's possibly cached dictionary stays untouched.
            Dictionary<string, string> ergebnis = new Dictionary<string, string>(vertragskonstanten, vertragskonstanten.Comparer);

            Dictionary<string, string> freigabeKonstanten = ErmittleFreigabeKonstanten(freigabe);

            foreach(var konstante in freigabeKonstanten)
            {
                // Null values, such as a null Provisionsart, are skipped, so the contract's own
                // value for that key is kept.
                if(konstante.Value!=null)
                    ergebnis.Overwrite(konstante.Key, konstante.Value);
            }

            return ergebnis;
        }

        /// <summary>
        /// Returns an empty dictionary for a null Freigabe, which turns the merge into a plain
        /// copy; otherwise it returns six keys built from the Freigabe's values.
        /// </summary>
        private static Dictionary<string, string> ErmittleFreigabeKonstanten(Freigabe freigabe)
        {
            Dictionary<string, string> ergebnis = new Dictionary<string, string>();
            if (freigabe != null)
            {
                ergebnis.Add("FEINHEITEN", freigabe.Einheiten.ToString());

                ergebnis.Add("FSOLL", freigabe.SollBetrag.ToString());
                ergebnis.Add("FIST", freigabe.IstBetrag.ToString());

                ergebnis.Add("FTEAM1", freigabe.Team1Betrag.ToString());
                ergebnis.Add("FTEAM2", freigabe.Team2Betrag.ToString());

                ergebnis.Add("FPROVISIONSART", freigabe.Provisionsart);
            }
            return ergebnis;
        }

        /// <summary>
        /// Uncached counterpart of ErmittleAlleKonstanten: duplicate IDs are removed before the IN
        /// list is built, an empty ID set returns an empty dictionary without querying, and when
        /// several rows share a VertragsID only the first one read is kept. IDs without a row are
        /// simply absent.
        /// </summary>
        internal static Dictionary<decimal, Dictionary<string, string>> LadeAuftragskonstanten(DbConnection connection, IEnumerable<decimal> vertragsIDs)
        {
            decimal[] eindeutigeIDs = vertragsIDs.Distinct().ToArray();

            Dictionary<decimal, Dictionary<string, string>> ergebnis = new Dictionary<decimal, Dictionary<string, string>>();

            if (eindeutigeIDs.Length == 0)
                return ergebnis;

            using (DataTable tblVertragsKonstanten = connection.Fill($"SELECT * FROM VertragsKonstanten WHERE VertragsID In ({eindeutigeIDs.Concatenate(",")})"))
            {
                foreach (DataRow row in tblVertragsKonstanten.Rows)
                {
                    decimal vertragsID = (decimal)row["VertragsID"];

                    if (!ergebnis.ContainsKey(vertragsID))
                        ergebnis.Add(vertragsID, row.Ceiling<string>());
                }


                return ergebnis;
            }


        }

        /// <summary>
        /// All cache reads and writes happen inside lck. On a full hit the whole cache is returned,
        /// which can include IDs that were not requested; an empty ID sequence counts as a full hit
        /// because All is true for no elements. On any miss every requested ID is queried again,
        /// and the result holds only IDs that had a row.
        /// </summary>
        public static Dictionary<decimal, Dictionary<string, string>> ErmittleAlleKonstanten(DbConnection Connection, IEnumerable<decimal> VertragsIDs)
        {
            lock(lck)
            {
                DateTime now = DateTime.Now;

                //Alte Einträge aus der Lesition löschen.
                Cache.RemoveAll(delegate (CacheElement ce) {
                    return (now - ce.Update).TotalSeconds > MAX_CACHE_SECONDS;
                });

                //alle VertragsIDs, die angefordet wurden, schon installiert sind, nur aus dem Cache holen.
                if (VertragsIDs.All((decimal VID) => { return Cache.Exists((CacheElement ce) => { return ce.VID == VID; }); }))
                {
                    // ToDictionary would throw on a duplicate VID; the remove-before-add below
                    // keeps one element per VID.
                    return Cache.ToDictionary((CacheElement cb) => { return cb.VID; }, (CacheElement cb) => { return cb.VKonstanten; });
                }

                Dictionary<decimal, Dictionary<string, string>> ergebnis = new Dictionary<decimal, Dictionary<string, string>>();


                string stmt = @"SELECT * FROM VertragsKonstanten WHERE VertragsID In ({0})";
                stmt = string.Format(stmt, VertragsIDs.Concatenate(","));
                DataTable tblVertragsKonstanten = Connection.Fill(stmt);
                foreach (DataRow rowVertragsKonstanten in tblVertragsKonstanten.Rows)
                {
                    decimal VID = (decimal)rowVertragsKonstanten["VertragsID"];
                    Dictionary<string, string> VKonstanten = rowVertragsKonstanten.Ceiling<string>();
                    if (!ergebnis.ContainsKey(VID))
                    {
                        ergebnis.Add(VID, VKonstanten);

                        // Dropping the old element before adding keeps one entry per VID and
                        // refreshes its timestamp for another 240 seconds.
                        Cache.RemoveAll(delegate (CacheElement ce) { return ce.VID == VID; });

                        Cache.Add(new CacheElement{ Update= now, VID=VID, VKonstanten= VKonstanten });

                    }
                }

                return ergebnis;

            }

        }

        /// <summary>
        /// Shared by all callers and guarded by lck; each element carries its load time, ID and
        /// constants.
        /// </summary>
        private static List<CacheElement> Cache = new List<CacheElement>();

        public static List<string> Fehler = new List<string>();

        static object lck = new object();

        /// <summary>
        /// Column names of dbo.VertragsKonstanten, used by GetData as the word list to upper-case
        /// in formulas.
        /// </summary>
        public static List<string> GetAllNames(DbConnection Connection)
        {
            return Connection.GetColumnNames("VertragsKonstanten", "dbo");
        }


        /// <summary>
        /// Recomputes Faktor for every row GetData selects and stores the results through
        /// WriteData. A row whose calculation throws gets "Error: " plus the exception message
        /// instead of stopping the run. The callback receives processed count, total and percent,
        /// and can be called from several worker threads, not strictly in order.
        /// </summary>
        public static void CalcAlleFaktoren(SqlConnection Connection, Action<int, int, double> progressCallback = null)
        {
            // Results are gathered per row here because DataRow writes are not thread-safe; they
            // are copied into the table only after ForAll has finished.
            var berechneteFaktoren = new ConcurrentDictionary<DataRow, string>();
            int verarbeitet = 0;
            object lockObj = new object();

            // Daten aus der DB holen
            DataTable Datatable = GetData(Connection);
            int gesamtAnzahl = Datatable.Rows.Count;
            // With zero rows no per-row reports are made, which also avoids dividing by zero in
            // the percent.
            bool reportProgress = progressCallback != null && gesamtAnzahl > 0;

            if (reportProgress)
            {
                // Initial 0%-Status senden
                progressCallback?.Invoke(0, gesamtAnzahl, 0.0);
            }

            Datatable.AsEnumerable()
                .AsParallel()
                .WithDegreeOfParallelism(Environment.ProcessorCount)  // CPU-Kerne anpassen
                .ForAll(row =>
                {
                    try
                    {
                        string eingang = row.fs("Eingang");
                        string ausgang = row.fs("Ausgang");
                        string faktor = FaktorBerechnen(eingang, ausgang);
                        berechneteFaktoren[row] = faktor;


                    }
                    catch (Exception ex)
                    {
                        berechneteFaktoren[row] = "Error: " + ex.Message;

                    }
                    finally
                    {
                        // Counted in finally, so failed rows advance progress too. Example with
                        // 250 rows: reports at 100 (40%), 200 (80%) and 250 (100%), then the
                        // closing call after writing.
                        int aktuellerWert = Interlocked.Increment(ref verarbeitet);

                        // Nur den Fortschritt melden, wenn der Callback vorhanden ist
                        // und entweder ein 100er-Schritt erreicht oder das Ende erreicht ist.
                        if (reportProgress &&
                            (aktuellerWert % 100 == 0 || aktuellerWert == gesamtAnzahl))
                        {
                            double prozent = ((double)aktuellerWert / gesamtAnzahl) * 100;

                            progressCallback?.Invoke(aktuellerWert, gesamtAnzahl, prozent);
                        }
                    }
                });


            foreach (DataRow row in berechneteFaktoren.Keys)
                row["Faktor"] = berechneteFaktoren[row];

            // Runs even when no rows were selected, so the temp table stays empty and the update
            // changes nothing; the closing callback then reports (0, 0, 100).
            WriteData(Connection, Datatable);
            // Abschluss-Event (falls der ForAll exakt auf 100 springt, ist dies optional)
            progressCallback?.Invoke(gesamtAnzahl, gesamtAnzahl, 100.0);
        }



     

        private static DataTable GetData(SqlConnection connection)
        {
           

            // Rows with a null FaktorDatum compare against 1950-01-01, so never-calculated rows
            // are included when their Updatedatum is on or after that date; Faktor starts as an
            // empty string column that receives the results.
            string strStmt = $@"
        SELECT  ID, Eingang, Ausgang, '' AS Faktor 
        FROM    Provisionsformel 
        WHERE   Updatedatum >= ISNULL(FaktorDatum, '1950-01-01')";

            // Daten aus Provisionsformel ziehen
            DataTable dt = connection.Fill(strStmt);

            // Skips loading column names when there is nothing to process.
            if (dt.Rows.Count == 0) return dt;

            // Namen aus VertragsKonstanten holen
            List<string> Names = GetAllNames(connection);

            // Caps-Ersetzung direkt im DataTable
            foreach (DataRow row in dt.Rows)
            {
                // Rows where either formula's fs value is null keep both texts unchanged.
                if(row.fs("Eingang") != null && row.fs("Ausgang") != null)
                {
                    row["Eingang"] = ReplaceNamesWithAllCaps(row.fs("Eingang"), Names);
                    row["Ausgang"] = ReplaceNamesWithAllCaps(row.fs("Ausgang"), Names);
                }
            }

            return dt;
        }

        /// <summary>
        /// A # table lives only in this connection's session, so the connection must stay open from
        /// creation through the UPDATE; dropping it first lets a second run on the same session
        /// start fresh.
        /// </summary>
        private static void WriteData(SqlConnection connection, DataTable dt)
        {
            // Temp-Tabelle erstellen – nur für diese Verbindung
            connection.ExecuteNonQuery("IF OBJECT_ID('tempdb..#TempProvisionsformel') IS NOT NULL DROP TABLE #TempProvisionsformel");
            connection.ExecuteNonQuery("CREATE TABLE #TempProvisionsformel (ID DECIMAL, Faktor VARCHAR(MAX))");

            // SqlBulkCopy ist hier zulässig, weil es SQL Server native unterstützt
            using (var bulk = new SqlBulkCopy(connection))
            {
                bulk.DestinationTableName = "#TempProvisionsformel";
                bulk.ColumnMappings.Add("ID", "ID");
                bulk.ColumnMappings.Add("Faktor", "Faktor");
                bulk.WriteToServer(dt);
            }

            // Setting FaktorDatum to the server time removes these rows from GetData's filter
            // until Updatedatum reaches it again.
            string strStmt = @"
        UPDATE p
        SET    Faktor = tmp.Faktor,
               FaktorDatum = GETDATE()
        FROM   Provisionsformel p
        INNER JOIN #TempProvisionsformel tmp ON p.ID = tmp.ID";

            connection.ExecuteNonQuery(strStmt);
        }

        /// <summary>
        /// Replaces each name case-insensitively with its upper-case form, only as a whole word.
        /// Example with name "Umsatz": "umsatz*2" becomes "UMSATZ*2", while "umsatzneu" stays
        /// unchanged because \b needs a word boundary. Regex.Escape keeps special characters in a
        /// name literal.
        /// </summary>
        private static string ReplaceNamesWithAllCaps(string input, List<string> names)
        {
            foreach (string name in names)
            {
                // Regex Muster, das nur ganze Wörter ersetzt
                string pattern = @"\b" + Regex.Escape(name) + @"\b";
                input = Regex.Replace(input, pattern, name.ToUpper(), RegexOptions.IgnoreCase);
            }
            return input;
        }

        /// <summary>
        /// Returns Formelparser.QFunction's result unchanged; the check below only pauses an
        /// attached debugger when the result contains a comma.
        /// </summary>
        public static string FaktorBerechnen(string strEin, string strAus)
        {
         

            string strGarantie = Formelparser.QFunction(strEin, strAus);

            if (strGarantie != null)
                if (strGarantie.Contains(',') && Debugger.IsAttached)
                    Debugger.Break();

            return strGarantie;
        }
    }
}
