/*
 * Tests the shared import path on a fresh database per test. Bestand seeds base data that
 * FondsTests and ImporterTests also use. The tests cover grouping and the error list for an
 * Allianz file, an unmapped provision kind in NV, Vertrag.GetVertraege loading contracts with
 * person, advisor and status, and VertraegeManager.Erkennen searching only the Mandant loaded
 * last.
 */
using System.Text;
using CaldeNex;

namespace Tests;

[Collection("Datenbank")]
public class ImportTests : IDisposable
{
    readonly TestDatenbank db = new();
    readonly string datei = Path.Combine(Path.GetTempPath(), $"import-{Guid.NewGuid():N}.csv");

    /// <summary>
    /// Mandant 1 mit Vermittler 10 und den Verträgen 1000 (Police AB-123) und 1001 (Police CD-456),
    /// beide heute im Status Vertrag; dazu die Zuordnungen der Provisionsarten je Importer.
    /// </summary>
    internal static void Bestand(TestDatenbank db, params (string Importer, string ProvGesellschaft, string ProvAlnolin)[] mapping)
    {
        // Uses fixed IDs, so tests that add rows choose others (1002, 2000 and up). Mitarbeiter
        // 10's Titel and Taetigkeit feed KB1Name and KB1_IsRegionalbestand, which
        // GetVertraegeLaedtVertraegeMitPersonenUndStatus checks.
        db.Ausfuehren(@"
INSERT INTO Mandanten (ID) VALUES (1);
INSERT INTO Mitarbeiter (ID, Name, Vorname, Titel, Taetigkeit, Status) VALUES (10, 'Berater', 'Bernd', 'Dr.', 'Regionalbestand', 'aktiv');
INSERT INTO Person (ID, Name, Vorname) VALUES (100, 'Muster', 'Max'), (101, 'Schmidt', 'Eva');
INSERT INTO Kunden (ID, Mitarbeiter) VALUES (200, 10), (201, 10);
INSERT INTO KundenPersonen (KundenID, PersonID) VALUES (200, 100), (201, 101);
INSERT INTO Produkte (ID) VALUES (1);
INSERT INTO Zahlweisen (Kurz, Lang) VALUES ('M', 'monatlich');
INSERT INTO Vertragsstati (Art, Gruppe) VALUES ('Vertrag', 'Vertrag');
INSERT INTO Vertraege (ID, Policenummer, Antragsnummer, Antragsdatum, Beginndatum, Person, Mandanten, Mitarbeiter, Produkte, Zahlweise, Beitrag, Vermittlerprozente, Einheiten, Wertungssumme)
VALUES (1000, 'AB-123', 'A1', '2023-05-02', '2023-06-01', 100, 1, 10, 1, 'M', 50, 100, 3, 1000),
       (1001, 'CD-456', 'A2', '2023-07-03', '2023-08-01', 101, 1, 10, 1, 'M', 80, 100, 4, 2000);
INSERT INTO Vertragsstatus (Vertraege, Status, Datum, Gueltigbis) VALUES (1000, 'Vertrag', '2020-01-01', '2099-12-31'), (1001, 'Vertrag', '2020-01-01', '2099-12-31');");
        // Each mapping row ties an importer's own provision code to the internal one, with
        // parameters passed as name and value pairs. With no mapping passed, XY stays unknown in
        // UnbekannteProvisionsartWirdGemeldet.
        foreach (var m in mapping)
            db.Ausfuehren("INSERT INTO Provisionsartmapping (Importer, ProvGesellschaft, ProvAlnolin) VALUES (@i, @g, @a)", "@i", m.Importer, "@g", m.ProvGesellschaft, "@a", m.ProvAlnolin);
    }

    [Fact]
    public void AllianzAbrechnungWirdErkanntUndSummiert()
    {
        Bestand(db, ("Allianz", "AP", "EAP"));
        // The Summe and Ende footer rows carry no police and must produce neither a group nor an
        // error line.
        File.WriteAllText(datei, """
            Ordnungsnummer;Fälligkeit;Name Versicherungsnehmer;Betrag;Art;Provisionsbasissumme;Haftzeit bis
            AB-123;01.03.2024;Muster;100,50;AP;1000;
            AB-123;01.03.2024;Muster;-20,25;AP;-1000;
            ZZ-999;01.03.2024;Niemand;50,00;AP;500;
            Summe;;;130,25;;;
            Ende;;;;;;
            """, Encoding.Latin1);

        var allianz = new Allianz(datei);
        var gruppen = allianz.Importieren(1, VertraegeManager.VertragsstatusVerhalten.Vertrag);

        // 100,50 − 20,25 = 80,25, in a single group of two rows for contract 1000.
        var g = Assert.Single(gruppen);
        Assert.Equal(1000m, g.Vertrag.ID);
        Assert.Equal(80.25m, g.Netto);
        Assert.Equal("EAP", g.Provisionsart);
        Assert.Equal(new DateTime(2024, 3, 1), g.Faelligkeit);
        Assert.Equal(2, g.Rows.Count);
        // ZZ-999 has no contract and is the only error line after the header; the footer rows are
        // not listed.
        Assert.Equal(["Meldung;Versicherungsnehmer;Betrag", "Kein Vertrag zur Police ZZ-999 gefunden;Niemand;50,00"], allianz.Fehlerliste);
    }

    [Fact]
    public void UnbekannteProvisionsartWirdGemeldet()
    {
        Bestand(db);
        File.WriteAllText(datei, "POLICEN_NR;ART;FAELLIGKEIT;PROVISION;VON\nCD-456;XY;01.02.2024;10,00;01.01.2024\n", Encoding.Latin1);

        var nv = new NV(datei);
        // No groups come back, and Fehlerliste[1] is the first message after the header line.
        Assert.Empty(nv.Importieren(1, VertraegeManager.VertragsstatusVerhalten.Vertrag));
        Assert.Equal("Provisionsart XY zur Police CD-456 unbekannt", nv.Fehlerliste[1]);
    }

    [Fact]
    public void GetVertraegeLaedtVertraegeMitPersonenUndStatus()
    {
        Bestand(db);

        // The ID list is comma separated. The result is sorted before comparison, and 0.5 comes
        // back as each contract's Erkennung.
        var vertraege = CaldeNex.Vertrag.GetVertraege("1001, 1000", 0.5);

        Assert.Equal([1000m, 1001m], vertraege.Select(v => v.ID).Order());
        var v = vertraege.Single(x => x.ID == 1001);
        // KB1Name joins Mitarbeiter 10's Titel, Vorname and Name. ZahlweiseLang is the Lang text
        // stored for M in Zahlweisen.
        Assert.Equal(("CD-456", "Schmidt", "Eva", "Dr. Bernd Berater", "monatlich", "Vertrag"), (v.Policenummer, v.VN_Name, v.VN_Vorname, v.KB1Name, v.ZahlweiseLang, v.StatusGruppe));
        Assert.Equal((80m, 4m, 2000m, 0.5, true), (v.Beitrag, v.Einheiten, v.Wertungssumme, v.Erkennung, v.KB1_IsRegionalbestand));
        Assert.Equal(new DateTime(2023, 7, 3), v.Antragsdatum);
        Assert.Null(v.AV2);
        // An empty input list gives an empty result.
        Assert.Empty(CaldeNex.Vertrag.TransferVertrag([], 0.5));
    }

    [Fact]
    public void ErkennenSuchtNurImZuletztGeladenenBestand()
    {
        Bestand(db);
        // Mandant 2 gets contract 1002, with the same police AB-123 as Mandant 1's contract 1000.
        db.Ausfuehren(@"
INSERT INTO Mandanten (ID) VALUES (2);
INSERT INTO Vertraege (ID, Policenummer, Person, Mandanten, Mitarbeiter, Produkte) VALUES (1002, 'AB-123', 100, 2, 10, 1);
INSERT INTO Vertragsstatus (Vertraege, Status, Datum, Gueltigbis) VALUES (1002, 'Vertrag', '2020-01-01', '2099-12-31');");
        var manager = new VertraegeManager();
        var v = new CaldeNex.Vertrag { Policenummer = "AB-123" };

        manager.Erkennen(v, VertraegeManager.VertragsstatusVerhalten.Vertrag);
        // Before any LoadVertraege call nothing is found, and Erkennung stays 0.
        Assert.Equal(0, v.Erkennung);

        manager.LoadVertraege(1, null);
        manager.LoadVertraege(2, null);
        manager.Erkennen(v, VertraegeManager.VertragsstatusVerhalten.Vertrag);
        // After loading Mandant 1 and then Mandant 2, AB-123 resolves to 1002 with Erkennung 1.0,
        // not to 1000.
        Assert.Equal((1.0, 1002m), (v.Erkennung, v.ID));
    }

    public void Dispose()
    {
        File.Delete(datei);
        db.Dispose();
    }
}
