/*
 * Tests bulk commission releases loaded from the Sammelfreigabe table: a dry run, a full release
 * that assigns IDs, the formula check, and an LFP release that falls back to single saving.
 * Datenbank seeds a shared fixture with maxid 100 for Provisionseingang. Laden loads a release on
 * its own short-lived connection, and each run then gets a fresh connection. Gespeichert renders
 * the stored rows as one invariant-culture string so that whole results can be compared at once.
 */
using Alnolin.Abrechnung.Business;
using Alnolin.DBSpecial.Helper;

namespace Tests;

[Collection("Datenbank")]
public class SammelfreigabeTests
{
    /// <summary>
    /// Verträge 7001 (AV1 10, Stufe mit SPTeilung) und 7002 (AV1 11, Stufe ohne), je 50 Vermittlerprozente,
    /// Jahresbeitrag 1000, Produkt 5 mit SP-Formel 10 % (jährlich); Sammelfreigaben 1 (SP) und 2 (LFP).
    /// </summary>
    static TestDatenbank Datenbank()
    {
        // The database is returned undisposed, so each caller owns it and disposes it with using.
        var db = new TestDatenbank();
        // The maxid of 100 means that saved releases are expected to start at ID 101.
        db.Ausfuehren(@"
INSERT INTO tabellen VALUES ('Provisionseingang', 100);
INSERT INTO Mandanten (ID, Hauptkonto) VALUES (1, 900);
INSERT INTO Gesellschaften (ID, Name, Nummer) VALUES (7, 'Versicherung', 'G7');
INSERT INTO Mitarbeiter (ID, Vorname, Name) VALUES (10, 'Anna', 'Berater'), (11, 'Bodo', 'Berater');
INSERT INTO Kunden (ID, Mitarbeiter, SGIgnorieren) VALUES (50, 10, 1);
INSERT INTO Karriereplan VALUES (1, 1, 1), (2, 1, 0);
INSERT INTO Mitarbeiterstufe VALUES (10, 1, '2000-01-01', '2099-12-31'), (11, 2, '2000-01-01', '2099-12-31');
INSERT INTO Vertraege (ID, Antragsnummer, Mandanten, Produkte, Gesellschaften, Kunden, Mitarbeiter, Antragsdatum, Vermittlerprozente)
  VALUES (7001, 'A1', 1, 5, 7, 50, 10, '2024-01-15', 50), (7002, 'A2', 1, 5, 7, 50, 11, '2020-06-01', 50);
INSERT INTO VertragsKonstanten (VertragsID, Jahresbeitrag) VALUES (7001, 1000), (7002, 1000);
INSERT INTO Provisionsformel (ID, Mandanten, Produkte, Provisionsart, beginn, ende, Ausgang)
  VALUES (1, 1, 5, 'SP', '2000-01-01', '2099-12-31', 'JAHRESBEITRAG * 0.1');
INSERT INTO Sammelfreigabe VALUES (1, 1, 'SP', 'SELECT ID FROM Vertraege ORDER BY ID', 1, 'SP'),
  (2, 1, 'LFP', 'SELECT ID FROM Vertraege ORDER BY ID', 3, 'LFP');");
        return db;
    }

    static Sammelfreigabe Laden(int id)
    {
        using var connection = ConnectionManager.GetConnection();
        // The connection closes when Laden returns, so the loaded object must not depend on it
        // afterwards.
        return Sammelfreigabe.Laden(connection, id);
    }

    /// <summary>
    /// Rows are joined with " | " and fields with spaces. InvariantCulture keeps the decimal point,
    /// so values read as 8.33 and not 8,33.
    /// </summary>
    static string Gespeichert(TestDatenbank db)
        => string.Join(" | ", db.Lesen("SELECT ID, Vertraege, Art, Sollbetrag, Team1, Team2, Abrechnungsnummer, Auftrag, Username FROM Provisionseingang ORDER BY ID")
            .AsEnumerable().Select(r => string.Join(" ", r.ItemArray.Select(w => Convert.ToString(w, System.Globalization.CultureInfo.InvariantCulture)))));

    [Fact]
    public void ProbelaufTeiltSPNurFuerSPTeilungUndSpeichertNichts()
    {
        using var db = Datenbank();
        // Sammelfreigabe.Laden returns the SP subclass for release 1.
        var sp = Assert.IsType<SPSammelfreigabe>(Laden(1));

        using (var connection = ConnectionManager.GetConnection())
            sp.Probelauf(connection, "tester", new DateTime(2025, 1, 31));

        // 10 % von 1000 jährlich = 100 / 12 monatlich; nur AV1 10 hat SPTeilung und gibt Team2 50 %.
        Assert.Equal([(7001m, 100m / 12m, 100m / 12m - 4.17m, 4.17m), (7002m, 100m / 12m, 100m / 12m, 0m)],
            sp.Freigaben.Select(f => (f.VertragsID, f.SollBetrag, f.Team1Betrag, f.Team2Betrag)));
        // A dry run assigns no ID and stamps every release with the given date and user.
        Assert.All(sp.Freigaben, f => Assert.Equal((null, new DateTime(2025, 1, 31), "tester"), (f.ID, f.Freigabedatum, f.Username)));
        Assert.Empty(db.Lesen("SELECT ID FROM Provisionseingang").Rows);
        // maxid stays at 100 because no ID was reserved.
        Assert.Equal(100m, db.Lesen("SELECT maxid FROM tabellen").Rows[0][0]);
    }

    [Fact]
    public void AllesFreigebenSpeichertMitIDsNachMaxid()
    {
        using var db = Datenbank();
        var sp = Laden(1);

        using (var connection = ConnectionManager.GetConnection())
            sp.AllesFreigeben(connection, "tester");

        // The stored amounts are rounded to 8.33, and for 7001 Team1 is 8.33 − 4.17 = 4.16. The
        // Auftrag column carries the Sammelfreigabe ID, 1.
        Assert.Equal("101 7001 SP 8.33 4.16 4.17 1 1 tester | 102 7002 SP 8.33 8.33 0 2 1 tester", Gespeichert(db));
        // The IDs written to the database are also set on the in-memory Freigaben.
        Assert.Equal([101m, 102m], sp.Freigaben.Select(f => f.ID.Value));
        Assert.Equal(102m, db.Lesen("SELECT maxid FROM tabellen").Rows[0][0]);
    }

    [Fact]
    public void CheckMeldetVertragOhneFormel()
    {
        using var db = Datenbank();
        // Product 6 has no SP formula, which leaves 7002 without a formula.
        db.Ausfuehren("UPDATE Vertraege SET Produkte = 6 WHERE ID = 7002");
        var sp = Laden(1);

        using (var connection = ConnectionManager.GetConnection())
            sp.Check(connection);

        var meldung = Assert.Single(sp.Meldungen);
        // FDL comes from the contract's Mitarbeiter 11, Betreuer from customer 50's Mitarbeiter
        // 10, and PNr falls back to "(unbekannt)".
        Assert.Equal(("A2", "Keine gültige Provisionsformel für SP gefunden!", "(unbekannt)", "Bodo Berater", "Versicherung", "G7", "Anna Berater", 1000m),
            (meldung.Antragsnummer, meldung.Text, meldung.PNr, meldung.FDL, meldung.Gesellschaft, meldung.GNr, meldung.Betreuer, meldung.Jahresbeitrag));
    }

    [Fact]
    public void LfpGibtOhneAktuelleFormelEinzelnFrei()
    {
        using var db = Datenbank();
        // Vertrag 7002 (Produkt 6) hat nur eine Formel zu seinem Antragsdatum 2020: er geht einzeln über GetNewID.
        db.Ausfuehren(@"UPDATE Vertraege SET Produkte = 6 WHERE ID = 7002;
INSERT INTO Provisionsformel (ID, Mandanten, Produkte, Provisionsart, beginn, ende, Ausgang)
  VALUES (2, 1, 5, 'LFP', '2000-01-01', '2099-12-31', 'JAHRESBEITRAG * 0.01'), (3, 1, 6, 'LFP', '2020-01-01', '2020-12-31', '2 * 3')");
        // Release 2 loads as the LFP subclass.
        var lfp = Assert.IsType<LfpSammelfreigabe>(Laden(2));

        using (var connection = ConnectionManager.GetConnection())
            lfp.AllesFreigeben(connection, "tester");

        // The individually saved 7002 receives 101 before the batch saves 7001 as 102, even though
        // the query orders by ID. 7002's 2020 formula yields 2 × 3 = 6, and 7001's yields 1000 ×
        // 0.01 = 10. Neither gets a Team2 share.
        Assert.Equal("101 7002 LFP 6 6 0 2 2 tester | 102 7001 LFP 10 10 0 1 2 tester", Gespeichert(db));
    }
}
