/*
 * Checks the fund-platform importers FondsFinanz, Apella and Netfonds. Each test seeds the base
 * data and three fund contracts, writes a semicolon-separated Latin-1 file, imports it for Mandant
 * 1 with VertragsstatusVerhalten.AntragVertrag, and compares the groups and the Fehlerliste. xUnit
 * builds a new instance per test, so each test gets its own database and file, and Dispose removes
 * both.
 */
using System.Text;
using CaldeNex;
using static CaldeNex.VertraegeManager;

namespace Tests;

/// <summary>
/// Joins the sequential collection because TestDatenbank points the process-wide connection string
/// at its own file.
/// </summary>
[Collection("Datenbank")]
public class FondsTests : IDisposable
{
    readonly TestDatenbank db = new();
    readonly string datei = Path.Combine(Path.GetTempPath(), $"fonds-{Guid.NewGuid():N}.csv");

    /// <summary>
    /// Zum Bestand die Fondsverträge: 2000 (Depot 4711, Muster, Netfonds, Produkt WKN 847450, Antrag, Einmalzahlung),
    /// 2001 (Police KL-9, Klein Anna Maria, Produkt 977020, Investment A0M430, Vertrag, monatlich),
    /// 2002 (Police 4713-01, Gross, Produkt A0M430, Vertrag).
    /// </summary>
    void Fonds(params (string, string, string)[] mapping)
    {
        // Must run first, since the fund contracts refer to Mandant 1, Mitarbeiter 10, Person 100
        // and Kunden 200 inserted there. It also writes the provision kind mappings.
        ImportTests.Bestand(db, mapping);
        // Bestand only knows the status Vertrag, so Antrag is added here for contract 2000.
        db.Ausfuehren(@"
INSERT INTO Vertragsstati (Art, Gruppe) VALUES ('Antrag', 'Antrag');
INSERT INTO Person (ID, Name, Vorname) VALUES (102, 'Klein', 'Anna Maria'), (103, 'Gross', 'Otto');
INSERT INTO Kunden (ID, Mitarbeiter) VALUES (202, 10), (203, 10);
INSERT INTO KundenPersonen (KundenID, PersonID) VALUES (202, 102), (203, 103);
INSERT INTO Produkte (ID, WKN, ISIN) VALUES (2, '847450', 'DE0008474503'), (3, 'A0M430', 'LU0323578657'), (4, '977020', 'DE0009770206');
INSERT INTO Vertraege (ID, Policenummer, Antragsnummer, Antragsdatum, Person, Kunden, Gesellschaften, Mandanten, Mitarbeiter, Produkte, Zahlweise, Vermittlerprozente, Einheiten)
VALUES (2000, '4711', 'F1', '2024-01-02', 100, 200, 17227, 1, 10, 2, 'E', 100, 1),
       (2001, 'KL-9', 'F2', '2024-01-03', 102, 202, 99, 1, 10, 4, 'M', 100, 1),
       (2002, '4713-01', 'F3', '2024-01-04', 103, 203, 99, 1, 10, 3, 'E', 100, 1);
INSERT INTO SparteInvestment (Vertraege, WKN) VALUES (2001, 'A0M430');
INSERT INTO Vertragsstatus (Vertraege, Status, Datum, Gueltigbis)
VALUES (2000, 'Antrag', '2020-01-01', '2099-12-31'), (2001, 'Vertrag', '2020-01-01', '2099-12-31'), (2002, 'Vertrag', '2020-01-01', '2099-12-31');");
    }

    [Fact]
    public void FondsFinanzErkenntDepotMitIsinOderWkn()
    {
        Fonds(("FondsFinanz", "AP", "EAP"));
        // The two ISIN rows for depot 4711 are summed, while the WKN row stays apart. The Fonds B
        // row names A0M430, which is not contract 2000's product, and becomes an error. The row
        // with Bemerkung VLAE appears neither in the groups nor in the Fehlerliste.
        File.WriteAllText(datei, """
            Depotnummer;Buchungsdatum;Prov.Art;Provision;Kunde Nachname;Kunde Vorname;Fondsname;ISIN/WKN;Anlagebetrag;Bemerkung;Berater
            4711;01.03.2024;AP;10,00;Muster;Max;Fonds A;DE0008474503;1000;;X
            4711;01.03.2024;AP;2,50;Muster;Max;Fonds A;DE0008474503;250;;X
            4711;01.03.2024;AP;4,00;Muster;Max;Fonds A;847450;400;;X
            4711;01.03.2024;AP;3,00;Muster;Max;Fonds B;A0M430;300;;X
            4711;01.03.2024;AP;9,00;Muster;Max;Fonds A;847450;900;VLAE;X
            """, Encoding.Latin1);

        var ff = new FondsFinanz(datei);
        var gruppen = ff.Importieren(1, VertragsstatusVerhalten.AntragVertrag);

        // 10,00 + 2,50 = 12,5 under the ISIN and 4,00 under WKN 847450. Each group's WKN column
        // keeps the identifier as written in the file, and the two forms of the same fund end in
        // separate groups.
        Assert.Equal([(2000m, "DE0008474503", 12.5m), (2000m, "847450", 4m)], gruppen.Select(g => (g.Vertrag.ID, (string)g.Rows[0]["WKN"], g.Netto)));
        // Contract 2000 is still in status Antrag and is matched under AntragVertrag. The due date
        // is the file's Buchungsdatum.
        Assert.All(gruppen, g => Assert.Equal(("EAP", new DateTime(2024, 3, 1), "Antrag"), (g.Provisionsart, g.Faelligkeit.Value, g.Vertrag.StatusGruppe)));
        Assert.Equal(["Meldung;Name;Vorname;Provisionsart;Betrag;WKN;Fondsname;Beitrag",
            "Kein Vertrag zur Police 4711 gefunden;Muster;Max;AP;3,00;A0M430;Fonds B;300"], ff.Fehlerliste);
    }

    [Fact]
    public void ApellaErkenntDepotUeberIsin()
    {
        Fonds(("Apella", "Bestand", "BP"));
        // WKN 000000 names no product, so the match on contract 2000 has to come from the ISIN.
        File.WriteAllText(datei, """
            Kontonummer;WKN;ISIN;Courtageart;Courtagesumme;Datum;Produkt;Kundenname;Anlagesumme
            4711;000000;DE0008474503;Bestand;1,25;02.04.2024;Fonds A;Muster;100
            """, Encoding.Latin1);

        var g = Assert.Single(new Apella(datei).Importieren(1, VertragsstatusVerhalten.AntragVertrag));
        Assert.Equal((2000m, "BP", 1.25m), (g.Vertrag.ID, g.Provisionsart, g.Netto));
    }

    [Fact]
    public void NetfondsErkenntDepotDirektUeberNameUndUeberPraefixUndTeiltEapLap()
    {
        // Abschlussprovision maps to "EAP/LAP", which the expected groups resolve to EAP for
        // contract 2000 and LAP for contract 2001.
        Fonds(("Netfonds", "Abschlussprovision", "EAP/LAP"), ("Netfonds", "Bestandsprovision", "BP"));
        // Verträge des fremden Mandanten 2: Depot 5555 und eine Police 4713, die den eigenen Vertrag 2002 nicht verdrängen darf;
        // dazu der eigene 2005, dessen Police Depot 4720 und WKN zusammensetzt.
        db.Ausfuehren(@"
INSERT INTO Vertraege (ID, Policenummer, Person, Kunden, Gesellschaften, Mandanten, Mitarbeiter, Produkte) VALUES (2003, '5555', 101, 201, 17227, 2, 10, 2), (2004, '4713', 103, 203, 17227, 2, 10, 3), (2005, '4720847450', 103, 203, 99, 1, 10, 4);
INSERT INTO Vertragsstatus (Vertraege, Status, Datum, Gueltigbis) VALUES (2003, 'Vertrag', '2020-01-01', '2099-12-31'), (2004, 'Vertrag', '2020-01-01', '2099-12-31'), (2005, 'Vertrag', '2020-01-01', '2099-12-31');");
        // Rows match in different ways. 4711 matches directly as a police number. K77 is no police
        // number, yet Klein, Anna with A0M430 is expected on 2001, whose person is Klein, Anna
        // Maria and whose SparteInvestment holds A0M430. 4713 goes to 2002 with police 4713-01
        // rather than to Mandant 2's exact 4713. 4720 plus WKN 847450 gives 2005's police
        // 4720847450. 9999 and Mandant 2's 5555 find nothing.
        File.WriteAllText(datei, """
            Vermittler;Depotnummer;Kunde Nachname;Kunde Vorname;WKN;ISIN;Fondsname;Bewertungsbasis;Transaktionsdatum;Provisionsart;Provision(Netto) (Euro);Eigen/Overhead
            V1;4711;Muster;Max;847450;DE0008474503;Fonds A;1.000,00;15.03.2024;Abschlussprovision;12,50;Eigen
            V1;K77;Klein;Anna;A0M430;LU0323578657;Fonds B;200,00;15.03.2024;Abschlussprovision;4,00;Eigen
            V1;4713;Grosse;Otto;A0M430;LU0323578657;Fonds B;300,00;15.03.2024;Bestandsprovision;1,50;Eigen
            V1;4720;Weber;Udo;847450;DE0008474503;Fonds A;100,00;15.03.2024;Bestandsprovision;2,00;Eigen
            V1;9999;Niemand;Nina;847450;DE0008474503;Fonds A;500,00;15.03.2024;Abschlussprovision;5,00;Eigen
            V1;5555;Schmidt;Eva;847450;DE0008474503;Fonds A;600,00;15.03.2024;Abschlussprovision;6,00;Eigen
            """, Encoding.Latin1);

        var nf = new Netfonds(datei);
        var gruppen = nf.Importieren(1, VertragsstatusVerhalten.AntragVertrag);

        Assert.Equal([(2000m, "EAP", 12.5m), (2001m, "LAP", 4m), (2002m, "BP", 1.5m), (2005m, "BP", 2m)], gruppen.Select(g => (g.Vertrag.ID, g.Provisionsart, g.Netto)));
        Assert.Equal("4713-01", gruppen[2].Vertrag.Policenummer);
        // Betrag keeps the file's text, while Beitrag comes out as 500.00 instead of 500,00.
        Assert.Equal(["Meldung;Name;Vorname;Provisionsart;Betrag;WKN;Fondsname;Beitrag",
            "Kein Vertrag zur Police 9999 gefunden;Niemand;Nina;Abschlussprovision;5,00;847450;Fonds A;500.00",
            "Kein Vertrag zur Police 5555 gefunden;Schmidt;Eva;Abschlussprovision;6,00;847450;Fonds A;600.00"], nf.Fehlerliste);
    }

    /// <summary>
    /// Removes the import file, then the database along with its connection string variable.
    /// </summary>
    public void Dispose()
    {
        File.Delete(datei);
        db.Dispose();
    }
}
