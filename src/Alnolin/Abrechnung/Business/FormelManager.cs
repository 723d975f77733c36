/*
 * Loads commission formulas from the Provisionsformel table once, when the manager is constructed,
 * optionally restricted to given clients, products and commission types. It groups them in memory
 * by Mandant and then by Produkt. The two indexers then answer lookups from that cache without
 * touching the database again. One returns the first formula of a commission type whose Zeitraum
 * contains a reference date; the other returns every formula for a client/product pair.
 */
namespace Alnolin.Abrechnung.Business;
using BJ.Collections;
using BJ.DB;
using BJ.Sys;
using Alnolin.DBSpecial.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
public class FormelManager : BaseManager
{
    /// <summary>
    /// Cache built by Laden, keyed by Mandant, then Produkt; each list keeps the row order of the
    /// query result, which has no ORDER BY.
    /// </summary>
    Dictionary<decimal, Dictionary<decimal, List<Provisionsformel>>> Formeln;
    public FormelManager(DataManager dm, IEnumerable<decimal> Mandanten = null, IEnumerable<decimal> Produkte = null, IEnumerable<string> Provisionsarten = null) : base(dm)
    {
        Formeln = Laden(Mandanten, Produkte, Provisionsarten);
    }

    private static Dictionary<decimal, Dictionary<decimal, List<Provisionsformel>>> Laden(IEnumerable<decimal> Abrechnungsmandanten = null, IEnumerable<decimal> Produkte = null, IEnumerable<string> Provisionsarten = null)
    {
        Dictionary<decimal, Dictionary<decimal, List<Provisionsformel>>> formeln = new();

        // Nulls become defaults here, and Geldeingang falls back to Mandanten. Faktor is replaced
        // by the text 'Faktor veraltet' unless FaktorDatum is at least UpdateDatum. Rows lacking
        // beginn or ende are excluded, so the DateTime casts below never meet DBNull.
        string sqlCommandString = "SELECT IsNull(Stornoprozente, 0) As Stornoprozente, IsNull(Geldeingang, Mandanten) As Geldeingang, Verteilungsart, IsNull(Vorlaufzeit, 0) As Vorlaufzeit, LTRIM(RTRIM(IsNull(Eingang, ''))) As Eingang, LTRIM(RTRIM(IsNull(Ausgang, ''))) As Ausgang, ID, beginn, ende, Provisionsart, Produkte, Mandanten, CASE WHEN FaktorDatum >= UpdateDatum THEN Faktor ELSE 'Faktor veraltet' END As Faktor FROM Provisionsformel WHERE NOT beginn IS NULL AND NOT ende IS NULL";

        // A null or empty filter adds no condition; products 3 and 7 give " AND Produkte IN
        // (3,7)".
        if (Produkte is not null && Produkte.Count() > 0) sqlCommandString += " AND Produkte IN (" + Produkte.Concatenate(",") + ")";

        if (Abrechnungsmandanten is not null && Abrechnungsmandanten.Count() > 0) sqlCommandString += " AND Mandanten IN (" + Abrechnungsmandanten.Concatenate(",") + ")";

        // Single quotes inside each commission type are doubled before the values are joined into
        // the IN list.
        if (Provisionsarten is not null && Provisionsarten.Count() > 0) sqlCommandString += " AND Provisionsart IN (" + Provisionsarten.Select(p => p?.Replace("'", "''")).Concatenate(",", "'", "'") + ")";

        using DbConnection connection = ConnectionManager.GetConnection();
        using var formelnTab = connection.Fill(sqlCommandString);

        foreach (DataRow formelRow in formelnTab.Rows)
        {
            // The casts require the columns to arrive as exactly these CLR types, for example
            // Vorlaufzeit as int.
            Provisionsformel formel = new((decimal)formelRow["Stornoprozente"],
                                    (decimal)formelRow["Geldeingang"],
                                    formelRow["Verteilungsart"].ToString(),
                                    (int)formelRow["Vorlaufzeit"],
                                    formelRow["Eingang"].ToString(),
                                    formelRow["Ausgang"].ToString(),
                                    formelRow["Provisionsart"].ToString(),
                                    (decimal)formelRow["Produkte"],
                                    (decimal)formelRow["Mandanten"],
                                    (decimal)formelRow["ID"],
                                    (DateTime)formelRow["beginn"],
                                    (DateTime)formelRow["ende"],
                                    formelRow.fs("Faktor"));
            // The inner dictionary and list are created on the first formula seen for a client or
            // product.
            if (!formeln.ContainsKey(formel.Mandant))
                formeln.Add(formel.Mandant, new());
            if (!formeln[formel.Mandant].ContainsKey(formel.Produkt))
                formeln[formel.Mandant].Add(formel.Produkt, new());
            formeln[formel.Mandant][formel.Produkt].Add(formel);
        }
        return formeln;
    }
    public Provisionsformel this[decimal Mandant, decimal Produkt, string Provisionsart, DateTime Stichtag]
    {
        get
        {
            // A missing client or product yields null, as does FirstOrDefault when no type and
            // date match.
            if (!Formeln.ContainsKey(Mandant) || !Formeln[Mandant].ContainsKey(Produkt))
                return null;
            return Formeln[Mandant][Produkt].FirstOrDefault(f => f.ProvisionsArt.Equali(Provisionsart, StringComparison.InvariantCultureIgnoreCase) && f.Zeitraum.Contains(Stichtag));
        }
    }
    public IEnumerable<Provisionsformel> this[decimal Mandant, decimal Produkt]
    {
        get {
            // Unlike the four-key indexer, an unknown client or product throws
            // KeyNotFoundException.
            return Formeln[Mandant][Produkt];
        }
    }
}
