/*
 * Tests the factor handling and formula evaluation of Provisionsformel. CalcAlleFaktoren
 * recomputes factors, reports progress through a callback and updates FaktorDatum.
 * Vertrag.Provisionsberechnung evaluates a formula with contract constants and Freigabe values.
 * Each test opens its own TestDatenbank in a using block.
 */
using Alnolin.Abrechnung.Business;
using Alnolin.DBSpecial.Helper;
using Microsoft.Data.SqlClient;

namespace Tests;

[Collection("Datenbank")]
public class FormelTests
{
    [Fact]
    public void CalcAlleFaktorenRechnetNurGeaenderteFormelnNeu()
    {
        using var db = new TestDatenbank();
        // Formel 1 nach ihrem Faktor geändert, Namen gemischt geschrieben (erst in Großschreibung gleiche Variablen);
        // Formel 2 seit ihrem Faktor unverändert; Formel 3 ohne Faktordatum und nicht berechenbar; Formel 4 mit Funktion.
        db.Ausfuehren(@"
INSERT INTO Provisionsformel (ID, Mandanten, Produkte, Provisionsart, beginn, ende, Eingang, Ausgang, Faktor, FaktorDatum, UpdateDatum) VALUES
  (1, 1, 5, 'SP', '2000-01-01', '2099-12-31', 'Jahresbeitrag * laufzeit * 0.04', 'JAHRESBEITRAG * Laufzeit * 0.03', 'alt', '2024-01-01', '2024-05-01'),
  (2, 1, 5, 'EAP', '2000-01-01', '2099-12-31', 'Jahresbeitrag', 'Jahresbeitrag * 2', 'alt', '2024-05-01', '2024-01-01'),
  (3, 1, 5, 'LFP', '2000-01-01', '2099-12-31', '(Jahresbeitrag', 'Jahresbeitrag', NULL, NULL, '2024-01-01'),
  (4, 1, 5, 'BP', '2000-01-01', '2099-12-31', 'Jahresbeitrag * Laufzeit', 'IIF(Laufzeit > 10 AND Jahresbeitrag > 0, Jahresbeitrag * Laufzeit * 0.5, Jahresbeitrag * Laufzeit * 0.5)', NULL, NULL, '2024-01-01');");
        var stichtag = new DateTime(2024, 6, 1);
        // Formula 1 was updated after its FaktorDatum, so before the run its stored factor "alt"
        // is reported as "Faktor veraltet".
        Assert.Equal("Faktor veraltet", Provisionsformel.Laden(5, 1, "SP", stichtag).Faktor);
        var fortschritt = new List<(int, int, double)>();
        // One second of slack on each side, so the check on the written FaktorDatum does not
        // depend on clock resolution.
        DateTime vorher = DateTime.Now.AddSeconds(-1);

        using (var connection = ConnectionManager.GetConnection())
            Helper.CalcAlleFaktoren((SqlConnection)connection, (n, gesamt, prozent) => fortschritt.Add((n, gesamt, prozent)));

        // Formulas 1, 3 and 4 are counted and formula 2 is left out, so the last report is 3 of 3
        // at 100 percent.
        Assert.Equal((3, 3, 100.0), fortschritt.Last());
        // The factors equal Ausgang divided by Eingang. For formula 1 that is 0.03 / 0.04 = 0.75,
        // despite the mixed case of its variable names. Formula 4's IIF gives 0.5 on both
        // branches, and formula 2 keeps "alt".
        Assert.Equal(["0.75", "alt", "0.5"], new[] { "SP", "EAP", "BP" }.Select(art => Provisionsformel.Laden(5, 1, art, stichtag).Faktor));
        var datum = db.Lesen("SELECT FaktorDatum FROM Provisionsformel ORDER BY ID").AsEnumerable().Select(r => (DateTime)r[0]).ToList();
        Assert.InRange(datum[0], vorher, DateTime.Now.AddSeconds(1));
        Assert.Equal(new DateTime(2024, 5, 1), datum[1]);
        // Formula 3 could not be evaluated, yet its FaktorDatum is still set to the time of the
        // run.
        Assert.InRange(datum[2], vorher, DateTime.Now.AddSeconds(1));
        Assert.StartsWith("Error: ", Provisionsformel.Laden(5, 1, "LFP", stichtag).Faktor);
    }

    [Fact]
    public void ProvisionsberechnungRechnetMitVertragskonstantenUndFreigabe()
    {
        using var db = new TestDatenbank();
        db.Ausfuehren(@"
INSERT INTO Mandanten (ID, Hauptkonto) VALUES (1, 900);
INSERT INTO Vertraege (ID, Mandanten, Produkte, Mitarbeiter, Antragsdatum) VALUES (8101, 1, 5, 10, '2024-01-15');
INSERT INTO VertragsKonstanten (VertragsID, Jahresbeitrag, Laufzeit) VALUES (8101, 1200.5, 10);");
        // Formula variable names match regardless of case, and FTeam1 takes its value from the
        // Freigabe's Team1Betrag.
        Vertrag vertrag = new DataManager([8101m]).Vertraege[8101m];

        // 1200,50 / 10 + 2 · 0,25 = 120,55
        Assert.Equal(120.55m, vertrag.Provisionsberechnung("jahresbeitrag / LAUFZEIT + 2 * FTeam1", new Freigabe { Provisionsart = "EAP", Team1Betrag = 0.25m }));
    }
}
