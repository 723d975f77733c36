/*
 * Loads lookup tables from the database once, in each manager's constructor, and answers later
 * queries from memory by client (Mandant), employee or contract ID. Every manager gets a
 * DataManager through BaseManager, but only AntragsServiceManager reads it here, to limit its
 * query to the selected contracts. StufenManager nests stage rows by client and then employee and
 * picks the period that contains a date. MandantenManager and ErfolgskontenManager hold per-client
 * accounts and flags. Because each query runs only at construction, later database changes are not
 * seen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BJ.Collections;
using BJ.Chronos;
using BJ.DB;

namespace Alnolin.Abrechnung.Business
{
    #region DictionaryEx

    public static class DictionaryEx
    {
        /// <summary>
        /// Returns the value for Key, or null when the key is absent, so callers can chain lookups
        /// with null checks instead of catching KeyNotFoundException; a stored null value looks the
        /// same as a missing key.
        /// </summary>
        public static U? NullDef<T, U>(this Dictionary<T, U> d, T Key) where U : class
            => d.ContainsKey(Key) ? d[Key] : default;
    }

    #endregion

    public class BaseManager
    {
        /// <summary>
        /// Shared data context; in this file only AntragsServiceManager reads it, through
        /// dm.SelectVidsSql.
        /// </summary>
        protected internal DataManager dm;

        public BaseManager(DataManager dm)
        {
            this.dm = dm;
        }
    }

    #region StufenManager
    /// <summary>
    /// One stage row: the career plan ID used as Stufe, the period it is valid in, and the employee
    /// and client it belongs to.
    /// </summary>
    public class MitarbeiterStufe
    {
        public int Stufe;
        public Zeitraum Zeitraum;
        public decimal Mitarbeiter;
        public decimal Mandant;

        public MitarbeiterStufe(int stufe, DateTime beginn, DateTime ende, decimal mitarbeiter, decimal mandant)
        {
            Stufe = stufe;
            Zeitraum = new Zeitraum(beginn, ende, true);
            Mitarbeiter = mitarbeiter;
            Mandant = mandant;
        }
    }

    public class StufenManager : BaseManager
    {
        /// <summary>
        /// Keyed first by client ID, then by employee ID; each list holds that pair's stage periods
        /// in query order.
        /// </summary>
        Dictionary<decimal, Dictionary<decimal, List<MitarbeiterStufe>>> Stufen { get; set; }

        public StufenManager(DataManager dm, IEnumerable<decimal> Mandanten, IEnumerable<decimal> Mitarbeiter) : base(dm)
            => Stufen = LoadStufen(Mandanten, Mitarbeiter);

        /// <summary>
        /// An empty sequence for either argument disables that filter, so passing two empty
        /// sequences loads every stage row.
        /// </summary>
        static Dictionary<decimal, Dictionary<decimal, List<MitarbeiterStufe>>> LoadStufen(IEnumerable<decimal> Mandanten, IEnumerable<decimal> Mitarbeiter)
        {
            var result = new Dictionary<decimal, Dictionary<decimal, List<MitarbeiterStufe>>>();

            var sql = "SELECT k.ID As Stufe, ms.Beginn, ms.Ende, ms.Mitarbeiter, k.Mandanten " +
                      "FROM Mitarbeiterstufe ms " +
                      "inner join Karriereplan k on k.id = ms.Karriereplan " +
                      "WHERE ('{0}' = '' OR ms.Mitarbeiter IN ({2})) " +
                      "AND ('{1}' = '' OR k.Mandanten IN ({3}))";

            // The IDs are inserted directly into the SQL text as a comma-separated list. An empty
            // list means no filter; its IN list reads NULL, since SQL Server refuses an empty one.
            string mitarbeiterListe = Mitarbeiter.Concatenate(","), mandantenListe = Mandanten.Concatenate(",");
            // Example: Mitarbeiter {5, 7} and no Mandanten give "('5,7' = '' OR ms.Mitarbeiter IN
            // (5,7)) AND ('' = '' OR k.Mandanten IN (NULL))"; the second condition is true for
            // every row, so only the employee filter applies.
            sql = string.Format(sql, mitarbeiterListe, mandantenListe, mitarbeiterListe == "" ? "NULL" : mitarbeiterListe, mandantenListe == "" ? "NULL" : mandantenListe);

            using (var connection = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection(null, null, null))
            {
                var daten = connection.Fill(sql);

                foreach (DataRow dr in daten.Rows)
                {
                    var Mandant = (decimal) dr["Mandanten"];
                    var mitarbeiter = (decimal) dr["Mitarbeiter"];

                    // The inner dictionary and list are created on the first row for each client
                    // and employee; duplicate rows are all kept.
                    if (!result.ContainsKey(Mandant))
                        result.Add(Mandant, new Dictionary<decimal, List<MitarbeiterStufe>>());

                    if (!result[Mandant].ContainsKey(mitarbeiter))
                        result[Mandant].Add(mitarbeiter, []);

                    // Stufe is unboxed as decimal and then narrowed to int, so the column must
                    // hold a decimal value; a NULL in any cast column makes the unboxing throw.
                    result[Mandant][mitarbeiter].Add(new MitarbeiterStufe((int)(decimal)dr["Stufe"], (DateTime)dr["Beginn"], (DateTime)dr["Ende"], mitarbeiter, Mandant));
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null when the client or employee is unknown or no period contains Stichtag; if
        /// periods overlap, the first in query order wins, and the query has no ORDER BY.
        /// </summary>
        public MitarbeiterStufe? this[decimal Mandant, decimal Mitarbeiter, DateTime Stichtag]
        {
            get
            {
                var mandantenStufen = Stufen.NullDef(Mandant);
                if (mandantenStufen is null) return default;

                var mitarbeiterStufen = mandantenStufen.NullDef(Mitarbeiter);
                if (mitarbeiterStufen is null) return default;

                return mitarbeiterStufen.FirstOrDefault(s => s.Zeitraum.Contains(Stichtag));
            }
        }
    }

    #endregion

    #region MitarbeiterstrukturManager

    /// <summary>
    /// Employee position in the structure, with two periods: StruktZeitraum from beginn/ende and
    /// MMZeitraum from eintritt/austritt.
    /// </summary>
    public class MitarbeiterStrukt
    {
        public Zeitraum StruktZeitraum;
        public Zeitraum MMZeitraum;

        public MitarbeiterStrukt(decimal vorgesetzter, string status, bool abrechnung, string name, decimal mitarbeiter, decimal mandant, DateTime beginn, DateTime ende, DateTime eintritt,
                                 DateTime austritt)
        {
            Vorgesetzter = vorgesetzter;
            Status = status;
            WeiterAbrechnen = abrechnung;
            Name = name;
            Mitarbeiter = mitarbeiter;
            Mandant = mandant;
            StruktZeitraum = new Zeitraum(beginn, ende, true);
            MMZeitraum = new Zeitraum(eintritt, austritt, true);
        }

        public decimal Vorgesetzter { get; set; }
        public string Status { get; set; }
        public bool WeiterAbrechnen { get; set; }
        public string Name { get; set; }
        public decimal Mitarbeiter { get; set; }
        public decimal Mandant { get; set; }
    }

    #endregion

    public class MandantenManager : BaseManager
    {
        Dictionary<decimal, decimal> Hauptkonten;
        public readonly Dictionary<decimal, bool> ZufuehrerVorgesetzt;
        readonly List<decimal> ExProv;

        public MandantenManager(DataManager dm) : base(dm)
        {
            // IsNull turns a missing main account into -1, so column 1 always converts to decimal;
            // columns are read by position below, so the SELECT order must stay as it is.
            var sql = "SELECT ID, IsNull(Hauptkonto, -1), ZufuehrerVorgesetzt, ProvFuerAusgeschiedene FROM Mandanten";

            using (var connection = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection(null, null, null))
            {
                var dt = connection.Fill(sql);
                Hauptkonten = dt.AsDictionary<decimal, decimal>(0, 1);
                ZufuehrerVorgesetzt = dt.AsDictionary<decimal, bool>(0, 2);
                var zahltprov = dt.AsDictionary<decimal, bool>(0, 3);
                // Keeps only the IDs of clients whose flag is true.
                ExProv = zahltprov.Where(kv => kv.Value).Select(kv => kv.Key).ToList();
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown client and returns -1 for a client without a
        /// main account.
        /// </summary>
        public decimal HauptkontoFor(decimal MandantenId) => Hauptkonten[MandantenId];

        /// <summary>
        /// Contains -1 whenever at least one client has no main account.
        /// </summary>
        public List<decimal> AlleHauptkonten => Hauptkonten.Values.Distinct().ToList();

        public bool ZahltProvAnAusgeschiedene(decimal MandantenId) => ExProv.Contains(MandantenId);
    }

    #region ErfolgskontenManager

    /// <summary>
    /// For each client, holds the employees who are employed there today and whose additional value
    /// of type 'Erfolgskonto' equals that client's number.
    /// </summary>
    public class ErfolgskontenManager : BaseManager
    {
        Dictionary<decimal, decimal[]> ErfolgsKonten;

        public ErfolgskontenManager(DataManager dm) : base(dm) => ErfolgsKonten = LadeAlleErfolgskonten();

        static Dictionary<decimal, decimal[]> LadeAlleErfolgskonten()
        {
            var sql = "SELECT Mandanten.ID As MandantenID, Mitarbeiter.ID As MitarbeiterID " +
                      "FROM Mitarbeiter " +
                      "JOIN Mitarbeitermandant AS mm ON mm.Mitarbeiter = Mitarbeiter.ID AND GETDATE() BETWEEN mm.eintritt AND mm.austritt " +
                      "JOIN Mandanten ON Mandanten.ID = mm.Mandant " +
                      "JOIN Mitarbeiterzusatz AS mz ON mz.Mitarbeiter = Mitarbeiter.ID " +
                      "WHERE mz.Art = 'Erfolgskonto' AND mz.Wert = Mandanten.Nummer";


            using (var connection = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection(null, null, null))
            {
                var dt = connection.Fill(sql);

                // Convert.ToDecimal accepts whichever numeric type the driver returns; the
                // ordering does not affect later lookups through the dictionary.
                var grouped = dt.AsEnumerable()
                                .GroupBy(a => Convert.ToDecimal(a["MandantenID"]))
                                .OrderBy(Mandanten => Mandanten.Key);

                return grouped.ToDictionary(gdc => gdc.Key, gdc => gdc.Select(r => Convert.ToDecimal(r["MitarbeiterID"])).ToArray());
            }
        }

        public decimal[] this[decimal Mandant]
        {
            get
            {
                // An unknown client yields an empty array rather than an exception.
                if (!ErfolgsKonten.ContainsKey(Mandant))
                    return [];

                return ErfolgsKonten[Mandant];
            }
        }
    }

    #endregion

    #region AntragsServiceManager

    /// <summary>
    /// Holds the contracts that have an open item in group 'AS': its date is reached, it is not
    /// done and not info-only, and the contract is among those selected by dm.SelectVidsSql.
    /// </summary>
    public class AntragsServiceManager : BaseManager
    {
        List<decimal> VertraegeMitAntragsservices;

        public AntragsServiceManager(DataManager dm) : base(dm) => VertraegeMitAntragsservices = LoadOffeneAntragsservices();

        /// <summary>
        /// Unlike the other loaders this is an instance method, because the SQL text from dm is
        /// spliced in as a subquery; the command timeout is 60 seconds.
        /// </summary>
        List<decimal> LoadOffeneAntragsservices()
        {
            var sql = "SELECT " +
                      "   n.Vertraege " +
                      "FROM " +
                      "   Nacharbeiten n " +
                      "   INNER JOIN Betreuungsgrund b ON b.Grund=n.Grund " +
                      "WHERE " +
                      "   Datum <= GETDATE() AND" +
                      "   b.Gruppe = 'AS' AND" +
                      "   Erledigtdatum IS NULL AND" +
                      "   IsNull(NurInfo, 0) = 0 AND" +
                      "   n.Vertraege IN (" + dm.SelectVidsSql + ")";

            using (var connection = Alnolin.DBSpecial.Helper.ConnectionManager.GetConnection(null, null, null))
                return connection.ExecuteList<decimal>(sql, CommandTimeout: 60);
        }

        /// <summary>
        /// True when the contract has at least one open item; a contract with several items appears
        /// more than once in the list, which Contains ignores.
        /// </summary>
        public bool this[decimal VertragsID] => VertraegeMitAntragsservices.Contains(VertragsID);
    }

    #endregion

    public class BavVertragsdaten
    {
        public string? Finanzierungsart { get; private set; }
        public decimal? ArbeitgeberBetreuer { get; private set; }
        public decimal? ArbeitnehmerBetreuer { get; private set; }

        public BavVertragsdaten(string? finanzierungsart, decimal? arbeitgeberBetreuer, decimal? arbeitnehmerBetreuer)
        {
            // Trimming happens only for non-null values; a null financing type stays null.
            Finanzierungsart = finanzierungsart?.Trim();
            ArbeitgeberBetreuer = arbeitgeberBetreuer;
            ArbeitnehmerBetreuer = arbeitnehmerBetreuer;
        }
    }
}
