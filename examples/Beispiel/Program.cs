// Beispiel: legt eine Datenbank aus Schema.sql an, importiert eine Provisionsabrechnung der Allianz,
// zeigt die erkannten Buchungen und die Fehlerzeilen, gibt den ersten Betrag frei und rechnet ihn ab.
using System.Globalization;
using System.Text;
using Alnolin.Abrechnung.Business;
using Alnolin.DBSpecial.Helper;
using BJ.DB;
using CaldeNex;

// German culture makes the formula code parse constant values such as "100,50" as decimals with a
// comma, and it governs the N2 and d formats in the output below.
CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
string datenbank = Path.Combine(Path.GetTempPath(), "alnolin-beispiel.db");
// Removing the previous run's database lets the inserts below reuse their fixed IDs without key
// collisions; File.Delete does nothing if the file is missing.
File.Delete(datenbank);
// The double underscore is how .NET environment configuration spells the key
// ConnectionStrings:Alnolin, and it must be set before the first connection is requested.
Environment.SetEnvironmentVariable("ConnectionStrings__Alnolin", $"Data Source={datenbank}");

using (var connection = ConnectionManager.GetConnection())
{
    // The schema has to exist before the seed inserts, so it is run first from the file copied to
    // the output directory.
    connection.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
    // The client ID 1 seeded here is the one passed to Importieren and to Abrechnung(1). The
    // tabellen rows start the ID counters from which saving reserves blocks for Eingaenge and
    // Ausgaenge. Only EAP has a Provisionsformel, with 10 % Stornoprozente.
    connection.ExecuteNonQuery(@"
INSERT INTO Mandanten (ID, Hauptkonto) VALUES (1, 900);
INSERT INTO Mitarbeiter (ID, Name, Vorname) VALUES (10, 'Berater', 'Bernd'), (20, 'Chef', 'Clara'), (900, 'Konto', 'Haupt');
INSERT INTO Person (ID, Name, Vorname) VALUES (100, 'Muster', 'Max'), (101, 'Schmidt', 'Eva');
INSERT INTO Kunden (ID, Mitarbeiter) VALUES (200, 10), (201, 10);
INSERT INTO KundenPersonen (KundenID, PersonID) VALUES (200, 100), (201, 101);
INSERT INTO Vertragsstati (Art, Gruppe) VALUES ('Vertrag', 'Vertrag');
INSERT INTO Vertraege (ID, Policenummer, Antragsdatum, Person, Mandanten, Mitarbeiter, Produkte, Gesellschaften, Zahlweise)
VALUES (1000, 'AB-123', '2023-05-02', 100, 1, 10, 1, 7, 'M'), (1001, 'CD-456', '2023-07-03', 101, 1, 10, 1, 7, 'M');
INSERT INTO Vertragsstatus (Vertraege, Status, Datum, Gueltigbis) VALUES (1000, 'Vertrag', '2020-01-01', '2099-12-31'), (1001, 'Vertrag', '2020-01-01', '2099-12-31');
INSERT INTO Provisionsartmapping (Importer, ProvGesellschaft, ProvAlnolin) VALUES ('Allianz', 'AP', 'EAP'), ('Allianz', 'BP', 'LAP');
-- Abrechnung: Berater 10 (Stufe 1: 30 %) unter Clara Chef (Stufe 2: 40 %), Formel EAP mit 10 % Storno, 19 % USt.
INSERT INTO tabellen (name, maxid) VALUES ('Eingaenge', 0), ('Ausgaenge', 0);
INSERT INTO Gesellschaften (ID, Umsatzsteuer) VALUES (7, 19);
INSERT INTO Mitarbeitermandant (Mitarbeiter, Mandant, Eintritt, Austritt) VALUES (10, 1, '2000-01-01', '2099-12-31'), (20, 1, '2000-01-01', '2099-12-31');
INSERT INTO Mitarbeiterstruktur (Mitarbeiter, Vorgesetzter, Mandant, Beginn, Ende) VALUES (10, 20, 1, '2000-01-01', '2099-12-31');
INSERT INTO Karriereplan (ID, Mandanten, SPTeilung) VALUES (1, 1, 0), (2, 1, 0);
INSERT INTO Mitarbeiterstufe (Mitarbeiter, Karriereplan, Beginn, Ende) VALUES (10, 1, '2000-01-01', '2099-12-31'), (20, 2, '2000-01-01', '2099-12-31');
INSERT INTO Prozente (Mandanten, Stufe, GueltigAb, GueltigBis, Prozent, BPProzent, Stornoreserve, Pauschal)
  VALUES (1, 1, '2000-01-01', '2099-12-31', 30, 0, 1, 0), (1, 2, '2000-01-01', '2099-12-31', 40, 0, 1, 0);
INSERT INTO Provisionsformel (ID, Mandanten, Produkte, Provisionsart, beginn, ende, Stornoprozente, Verteilungsart)
  VALUES (1, 1, 1, 'EAP', '2000-01-01', '2099-12-31', 10, 'Normal');");
}

string abrechnung = Path.Combine(Path.GetTempPath(), "allianz-beispiel.csv");
// Latin1 is used because the header contains "ä". The rows include policy ZZ-999, which no seeded
// contract has, and the trailer lines Summe and Ende.
File.WriteAllText(abrechnung, """
    Ordnungsnummer;Fälligkeit;Name Versicherungsnehmer;Betrag;Art;Provisionsbasissumme;Haftzeit bis
    AB-123;01.03.2024;Muster;100,50;AP;1000;
    AB-123;01.03.2024;Muster;-20,25;AP;-1000;
    CD-456;01.03.2024;Schmidt;12,00;BP;800;
    CD-456;01.04.2024;Schmidt;12,00;BP;800;
    ZZ-999;01.03.2024;Niemand;50,00;AP;500;
    Summe;;;154,25;;;
    Ende;;;;;;
    """, Encoding.Latin1);

var import = new Allianz(abrechnung);
var gruppen = import.Importieren(1, VertraegeManager.VertragsstatusVerhalten.Vertrag);
foreach (var g in gruppen)
    Console.WriteLine($"Vertrag {g.Vertrag.ID} ({g.Vertrag.Policenummer}) {g.Provisionsart} fällig {g.Faelligkeit:d}: {g.Netto:N2} aus {g.Rows.Count} Zeile(n)");
Console.WriteLine();
import.Fehlerliste.ForEach(Console.WriteLine);

// Die erste Gruppe wird als Provisionseingang freigegeben und abgerechnet.
var erste = gruppen[0];
// Indexing gruppen[0] throws if the import returned no group. The release puts the whole net
// amount into Team1, so the Verwaltungsprovision is whatever the structure does not receive.
// Abrechdatum stays NULL so the run below picks the release up.
using (var connection = ConnectionManager.GetConnection())
    connection.Fill("INSERT INTO Provisionseingang (ID, Vertraege, Art, Team1, Team2, Override, Faelligkeit, Freigabedatum, Mandanten, Einheiten) " +
                    "VALUES (1, @Vertrag, @Art, @Betrag, 0, 0, @Faelligkeit, GETDATE(), 1, 0)",
                    "@Vertrag", erste.Vertrag.ID, "@Art", erste.Provisionsart, "@Betrag", erste.Netto, "@Faelligkeit", erste.Faelligkeit);

// The run loads client 1's releases that have no Abrechdatum, which here is only the one just
// inserted. Bookings and the date are saved only for successful releases.
MandantenAbrechnung ergebnis = new Abrechnung(1).Abrechnen();
Console.WriteLine();
foreach (Eingang e in ergebnis.Eingaenge)
    Console.WriteLine($"Eingang Mandant {e.GeldeingangsmandantenID}: {e.Betrag:N2} (USt {e.Umsatzsteuer:N2})");
foreach (Ausgang a in ergebnis.Ausgaenge)
    Console.WriteLine($"Ausgang Mitarbeiter {a.MitarbeiterID} ({a.Beteiligungsart}): brutto {a.Bruttoprovision:N2}, netto {a.Nettoprovision:N2}, Stornoreserve {a.Stornoreserve:N2}, USt {a.Umsatzsteuer:N2}");
// Failed releases keep a NULL Abrechnungsdatum, so a later run would try them again.
foreach (var fehler in ergebnis.Fehler.Values)
    Console.WriteLine($"Fehler: {fehler.Item3}");
