// Beispiel: legt eine Datenbank aus Schema.sql an, importiert eine Provisionsabrechnung der Allianz
// und zeigt die erkannten Buchungen und die Fehlerzeilen.
using System.Globalization;
using System.Text;
using Alnolin.DBSpecial.Helper;
using BJ.DB;
using CaldeNex;

CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
string datenbank = Path.Combine(Path.GetTempPath(), "alnolin-beispiel.db");
File.Delete(datenbank);
Environment.SetEnvironmentVariable("ConnectionStrings__Alnolin", $"Data Source={datenbank}");

using (var connection = ConnectionManager.GetConnection())
{
    connection.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
    connection.ExecuteNonQuery(@"
INSERT INTO Mandanten (ID) VALUES (1);
INSERT INTO Mitarbeiter (ID, Name, Vorname) VALUES (10, 'Berater', 'Bernd');
INSERT INTO Person (ID, Name, Vorname) VALUES (100, 'Muster', 'Max'), (101, 'Schmidt', 'Eva');
INSERT INTO Kunden (ID, Mitarbeiter) VALUES (200, 10), (201, 10);
INSERT INTO KundenPersonen (KundenID, PersonID) VALUES (200, 100), (201, 101);
INSERT INTO Vertragsstati (Art, Gruppe) VALUES ('Vertrag', 'Vertrag');
INSERT INTO Vertraege (ID, Policenummer, Antragsdatum, Person, Mandanten, Mitarbeiter, Produkte, Zahlweise)
VALUES (1000, 'AB-123', '2023-05-02', 100, 1, 10, 1, 'M'), (1001, 'CD-456', '2023-07-03', 101, 1, 10, 1, 'M');
INSERT INTO Vertragsstatus (Vertraege, Status, Datum, Gueltigbis) VALUES (1000, 'Vertrag', '2020-01-01', '2099-12-31'), (1001, 'Vertrag', '2020-01-01', '2099-12-31');
INSERT INTO Provisionsartmapping (Importer, ProvGesellschaft, ProvAlnolin) VALUES ('Allianz', 'AP', 'EAP'), ('Allianz', 'BP', 'LAP');");
}

string abrechnung = Path.Combine(Path.GetTempPath(), "allianz-beispiel.csv");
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
foreach (var g in import.Importieren(1, VertraegeManager.VertragsstatusVerhalten.Vertrag))
    Console.WriteLine($"Vertrag {g.Vertrag.ID} ({g.Vertrag.Policenummer}) {g.Provisionsart} fällig {g.Faelligkeit:d}: {g.Netto:N2} aus {g.Rows.Count} Zeile(n)");
Console.WriteLine();
import.Fehlerliste.ForEach(Console.WriteLine);
