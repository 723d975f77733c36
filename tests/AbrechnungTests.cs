/*
 * Runs whole billing passes for mandant 1 against a seeded test database and checks what they
 * write back. Each fact except the last seeds the same contract, structure and release through
 * Datenbank, runs Abrechnung.Abrechnen, then compares rows read with Zeilen. The facts cover three
 * cases: a payout split over agent, superior and override account, a cancellation that reverses
 * the stored postings, and a release left open when a level is missing. The last fact checks
 * constant substitution in a commission formula, without a database.
 */
using Alnolin.Abrechnung.Business;

namespace Tests;

/// <summary>
/// xUnit runs tests of the same collection one after another, not in parallel.
/// </summary>
[Collection("Datenbank")]
public class AbrechnungTests
{
    /// <summary>
    /// Vertrag 100 mit AV1 10 (Stufe 1: 30 %, Stornofaktor 1) unter Vorgesetztem 20 (Stufe 2: 40 %,
    /// Stornofaktor 0,5, Kleinunternehmer); Formel EAP Normal mit 10 % Storno; Freigabe 1 über 1000 und 50 Override.
    /// </summary>
    static TestDatenbank Datenbank()
    {
        var db = new TestDatenbank();
        db.Ausfuehren(@"
INSERT INTO tabellen (name, maxid) VALUES ('Eingaenge', 0), ('Ausgaenge', 0);
INSERT INTO Mandanten (ID, Hauptkonto) VALUES (1, 900);
INSERT INTO Gesellschaften (ID, Umsatzsteuer) VALUES (7, 19);
INSERT INTO Mitarbeiter (ID, Vorname, Name) VALUES (10, 'Anna', 'Berater'), (20, 'Bernd', 'Chef'), (900, 'Haupt', 'Konto');
INSERT INTO Mitarbeitermandant (Mitarbeiter, Mandant, Eintritt, Austritt) VALUES (10, 1, '2000-01-01', '2099-12-31'), (20, 1, '2000-01-01', '2099-12-31');
INSERT INTO Mitarbeiterstruktur (Mitarbeiter, Vorgesetzter, Mandant, Beginn, Ende, Status) VALUES (10, 20, 1, '2000-01-01', '2099-12-31', NULL);
INSERT INTO Karriereplan (ID, Mandanten, SPTeilung) VALUES (1, 1, 0), (2, 1, 0);
INSERT INTO Mitarbeiterstufe (Mitarbeiter, Karriereplan, Beginn, Ende) VALUES (10, 1, '2000-01-01', '2099-12-31'), (20, 2, '2000-01-01', '2099-12-31');
INSERT INTO Prozente (Mandanten, Stufe, GueltigAb, GueltigBis, Prozent, BPProzent, Stornoreserve, Pauschal)
  VALUES (1, 1, '2000-01-01', '2099-12-31', 30, 0, 1, 0), (1, 2, '2000-01-01', '2099-12-31', 40, 0, 0.5, 0);
INSERT INTO Kleinunternehmer (Mitarbeiter, Seit, Kleinunternehmer) VALUES (20, '2000-01-01', 1);
INSERT INTO Vertraege (ID, Mandanten, Produkte, Gesellschaften, Mitarbeiter, Antragsdatum) VALUES (100, 1, 5, 7, 10, '2024-01-15');
INSERT INTO Provisionsformel (ID, Mandanten, Produkte, Provisionsart, beginn, ende, Stornoprozente, Verteilungsart)
  VALUES (1, 1, 5, 'EAP', '2000-01-01', '2099-12-31', 10, 'Normal');
INSERT INTO Provisionseingang (ID, Vertraege, Art, Team1, Team2, Override, Freigabedatum, Mandanten, Einheiten)
  VALUES (1, 100, 'EAP', 1000, 0, 50, '2024-02-01', 1, 0);");
        return db;
    }

    /// <summary>
    /// Joins cells with spaces and rows with " | " in invariant culture, so 9.5 prints with a dot
    /// on any machine; an empty result gives an empty string.
    /// </summary>
    static string Zeilen(TestDatenbank db, string sql)
        => string.Join(" | ", db.Lesen(sql).AsEnumerable().Select(r => string.Join(" ", r.ItemArray.Select(w => Convert.ToString(w, System.Globalization.CultureInfo.InvariantCulture)))));

    [Fact]
    public void RechnetFreigabeAufStrukturOverrideUndEingangAb()
    {
        using var db = Datenbank();
        var lauf = new Abrechnung(1);
        var vids = new List<decimal>();
        // Progress reports each processed contract's VID; the list proves only contract 100 was
        // billed.
        lauf.Progress += (_, e) => vids.Add(e.VID);

        MandantenAbrechnung ergebnis = lauf.Abrechnen();

        Assert.Empty(ergebnis.Fehler);
        Assert.Equal([100m], vids);
        // AV1: 30 % von 1000 = 300, Reserve 1·10 % = 30; Vorgesetzter: 40 % - 300 = 100, Reserve 0,5·10 % = 5, als Kleinunternehmer ohne USt.
        Assert.Equal("10 E 300 270 30 57 | 20 T 100 95 5 0 | 900 O 50 50 0 9.5",
            Zeilen(db, "SELECT Mitarbeiter, Beteiligungsart, Brutto, Netto, Stornoreserve, Umsatzsteuer FROM Ausgaenge ORDER BY ID"));
        // Income is Team1 plus Override, 1000 + 50 = 1050, with 19 % tax: 1050 · 0.19 = 199.5.
        Assert.Equal("1 1050 199.5", Zeilen(db, "SELECT Geldeingang, Betrag, Umsatzsteuer FROM Eingaenge"));
        // A billed release is stamped with Abrechdatum.
        Assert.Equal(1, db.Lesen("SELECT ID FROM Provisionseingang WHERE Abrechdatum IS NOT NULL").Rows.Count);
    }

    [Fact]
    public void StornoKehrtGespeicherteBuchungenUm()
    {
        using var db = Datenbank();
        new Abrechnung(1).Abrechnen();
        // Release 2 cancels release 1 in full: StornierteID points at it and Stornoprozente is
        // 100.
        db.Ausfuehren("INSERT INTO Provisionseingang (ID, Vertraege, Art, StornierteID, Stornoprozente, Freigabedatum, Mandanten) VALUES (2, 100, 'EAP', 1, 100, '2024-03-01', 1)");

        MandantenAbrechnung ergebnis = new Abrechnung(1).Abrechnen();

        Assert.Empty(ergebnis.Fehler);
        Assert.Equal(4, ergebnis.Buchungen.Count);
        // COUNT(*) - 6 is 0 only with three original and three reversing rows, so this one string
        // checks both the zero sums and the row count.
        Assert.Equal("0 0 0 0 0", Zeilen(db, "SELECT SUM(Brutto), SUM(Netto), SUM(Stornoreserve), SUM(Umsatzsteuer), COUNT(*) - 6 FROM Ausgaenge"));
        // The reversal mirrors the first run's income row, 1050 and 199.5, with the sign flipped.
        Assert.Equal("-1050 -199.5", Zeilen(db, "SELECT Betrag, Umsatzsteuer FROM Eingaenge WHERE Provisionseingang = 2"));
        // Both the original and the cancelling release end up stamped.
        Assert.Equal(2, db.Lesen("SELECT ID FROM Provisionseingang WHERE Abrechdatum IS NOT NULL").Rows.Count);
    }

    [Fact]
    public void OhneStufeBleibtFreigabeMitFehlerOffen()
    {
        // With Mitarbeiter2 = 10 and Team2 = 100, both team amounts go up to superior 20, whose
        // level is removed.
        using var db = Datenbank();
        // Beide Teams laufen über den Vorgesetzten ohne Stufe: zwei Fehler derselben Freigabe.
        db.Ausfuehren("DELETE FROM Mitarbeiterstufe WHERE Mitarbeiter = 20; UPDATE Vertraege SET Mitarbeiter2 = 10; UPDATE Provisionseingang SET Team2 = 100");

        MandantenAbrechnung ergebnis = new Abrechnung(1).Abrechnen();

        const string meldung = "Keine gültige Mitarbeiterstufe für Bernd Chef gefunden!";
        // Both failures land in one error entry for the release, their messages joined by a
        // newline.
        Assert.Equal(meldung + Environment.NewLine + meldung, Assert.Single(ergebnis.Fehler).Value.Item3);
        // A failing release writes no payouts and gets no Abrechdatum.
        Assert.Empty(db.Lesen("SELECT ID FROM Ausgaenge UNION ALL SELECT ID FROM Provisionseingang WHERE Abrechdatum IS NOT NULL").Rows);
    }

    [Fact]
    public void FormelSetztKonstantenAlsGanzeWorteInvariantEin()
    {
        var formel = new Provisionsformel(0, 1, "Normal", 0, "", "", "SP", 5, 1, 1, DateTime.MinValue, DateTime.MaxValue, null);
        var konstanten = new Dictionary<string, string> { ["Laufzeit"] = "10", ["Lauf"] = "2", ["Jahresbeitrag"] = "1200,5" };
        // Names match case-insensitively and as whole words, so Lauf is not replaced inside
        // Laufzeit: 1200.5 + 10 + 2 + 0.5 · 1 = 1213.
        Assert.Equal(1213.0, formel.CalcVorbereitet(1, "jahresbeitrag + Laufzeit + LAUF + FTEAM1 * IIF(FPROVISIONSART = 'SP', 1, 0)",
            new Freigabe { Provisionsart = "SP", Team1Betrag = 0.5m }, konstanten));
    }
}
