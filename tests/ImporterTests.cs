/*
 * Runs one theory case per importer class against the same base data. Each case names the class,
 * its provision mappings as code=internal pairs, the expected groups and error lines, the file
 * text, and optionally a new police number for contract 1000. The test seeds Bestand with those
 * mappings and writes the text in Windows-1252. It then creates the importer by name through
 * reflection, imports for Mandant 1, and compares the sorted groups and the joined error lines.
 */
using System.Text;
using CaldeNex;

namespace Tests;

/// <summary>
/// Jeder Importer liest eine kleine Abrechnung in seinem eigenen Aufbau (Kopf- und Fußzeilen, Satzarten,
/// Zahlen- und Datumsformate) gegen die Verträge AB-123 (1000) und CD-456 (1001); ZZ-999 kennt niemand.
/// Gruppen als "Vertrag:Provisionsart:Netto:Fälligkeit", Fehlerzeilen ohne den Kopf.
/// Allianz prüft ImportTests.
/// </summary>
[Collection("Datenbank")]
public class ImporterTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per theory case, so each case gets its own database.
    /// </summary>
    readonly TestDatenbank db = new();
    /// <summary>
    /// A unique file name per instance, deleted again in Dispose.
    /// </summary>
    readonly string datei = Path.Combine(Path.GetTempPath(), $"importer-{Guid.NewGuid():N}.csv");
    /// <summary>
    /// Windows-1252 taken straight from the code pages provider, so umlauts in headers such as
    /// Fälligkeit, and the € in Askuma's amounts, are written as single bytes.
    /// </summary>
    static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252);

    /// <summary>
    /// Packs a case in the parameter order of ImporterLiestSeineAbrechnung. Leaving police1000 null
    /// keeps AB-123 on contract 1000.
    /// </summary>
    static object[] F(string importer, string mapping, string gruppen, string fehler, string inhalt, string police1000 = null) =>
        [importer, mapping, gruppen, fehler, inhalt, police1000];

    /// <summary>
    /// The message for the unknown police ZZ-999. Many cases append the names and amounts the
    /// importer copies into its error line, such as ";Niemand;Nina;50,00".
    /// </summary>
    const string Fremd = "Kein Vertrag zur Police ZZ-999 gefunden";

    /// <summary>
    /// Mapping strings are split at commas, then at "=". An empty code before "=", as in "=EAP",
    /// serves files with no provision kind column; Manuell passes no mapping, and its PROVART
    /// column already holds EAP. Throughout, AB-123 gets 100,50 and −20,25, CD-456 sometimes one
    /// more row, and ZZ-999 finds no contract. Title lines, page headers, Summe and Zwischensumme
    /// rows, blank rows and trailing separators are expected to yield neither a group nor an error.
    /// </summary>
    public static IEnumerable<object[]> Faelle =>
    [
        F("AdamRiese", "=EAP", "1000:EAP:5,00:01.04.2024 1000:EAP:80,25:01.03.2024", Fremd, """
Abrechnung von;Versicherungsnummer;Courtage n. Zahlweise;Name
01.03.2024;AB-123;100,50;Muster
01.03.2024;AB-123;-20,25;Muster
01.04.2024;AB-123;5,00;Muster
01.03.2024;ZZ-999;50,00;Niemand
"""),
        F("AlteLeipziger", "AP=EAP", "1000:EAP:80,25:01.03.2024 1001:EAP:10,00:01.03.2024 1001:EAP:5,00:01.03.2024", Fremd + ";Niemand;50,00", """
Vertrags-Nr.;VN-Name;Erläuterungen;Änderungsdatum;Vergütung;Bewertungssumme (BWS)
AB-123;Muster;AP;01.03.2024;100,50;1000
AB-123;Muster;AP;01.03.2024;-20,25;1000
CD-456;Schmidt;AP;01.03.2024;10,00;2000
CD-456;Schmidt;AP;01.03.2024;5,00;3000
;Summe;;;95,25;
ZZ-999;Niemand;AP;01.03.2024;50,00;500
"""),
        F("Ammerlaender", "AP=EAP,BP=FAP", "1000:EAP:80,25:01.03.2024 1001:FAP:10,00:01.03.2024", Fremd, """
POLICEN_NR;GESCHAEFTSVORFALL;VON;BETRAG
AB-123;AP;01.03.2024;100,50
AB-123;BP;01.03.2024;-20,25
CD-456;BP;01.03.2024;10,00
ZZ-999;AP;01.03.2024;50,00
"""),
        F("Askuma", "AP=EAP", "1000:EAP:1080,25:01.03.2024", Fremd, """
Von;Vertrag-Nr;VN;Courtageart;Betrag
01.03.2024;AB-123;Muster;AP;1.100,50 €
01.03.2024;AB-123;Muster;AP;-20,25 €
;;;Summe;1.080,25 €
01.03.2024;ZZ-999;Niemand;AP;50,00 €
"""),
        F("Aviva", "AP=EAP,BP=FAP", "1000:EAP:80,25:01.03.2024 1000:FAP:7,00:01.03.2024", Fremd, """
VS-Nr.;VN;Beginn;Art;Änderung;Courtage
AB-123;Muster;01.06.2023;AP;01.03.2024;100,50
AB-123;Muster;01.06.2023;AP;01.03.2024;-20,25
AB-123;Muster;01.06.2023;BP;01.03.2024;7,00
ZZ-999;Niemand;01.01.2024;AP;01.03.2024;50,00
"""),
        F("BadenBadener", "=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Nina;50,00", """
Policennr;Name VN;Vorname VN;Vertragsbeginn;Zeitraum von;Abrechnungsbetrag
AB-123;Muster;Max;01.06.2023;01.03.2024;100,50
AB-123;Muster;Max;01.06.2023;01.03.2024;-20,25
ZZ-999;Niemand;Nina;01.01.2024;01.03.2024;50,00
"""),
        F("CanadaLife", "=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Nina;Kind;Kai;50,00", """
VNR;NAMEVN;VORNVN;NAMEVP;VORNVP;VBEGINN;BUDAT;PROV;;;;;;;;;;;;;;;;;
AB-123;Muster;Max;Muster;Max;1062023;1032024;100.50
AB-123;Muster;Max;Muster;Max;1062023;1032024;-20.25
;;;;;;;80.25
ZZ-999;Niemand;Nina;Kind;Kai;1012024;15032024;50.00
"""),
        F("ConceptIF", "=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;50,00", """
PoliceNr;Kunde;Beginn;Faelligkeit;Netto
AB-123;Muster;01.06.2023;01.03.2024;100,50
AB-123;Muster;01.06.2023;01.03.2024;-20,25
ZZ-999;Niemand;01.01.2024;01.03.2024;50,00
"""),
        F("Degenia", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Nina;50,00", """
vertragsnummer;kunde_name;kunde_vorname;vertragsbeginn;buchungstext1;abrechnungszeitraum_von;provision_betrag
AB-123;Muster;Max;01.06.2023;AP;01.03.2024;100,50
AB-123;Muster;Max;01.06.2023;AP;01.03.2024;-20,25
ZZ-999;Niemand;Nina;01.01.2024;AP;01.03.2024;50,00
"""),
        F("Dela", "AP=EAP,BP=FAP", "1000:EAP:80,25:01.03.2024 1001:FAP:10,00:01.03.2024", Fremd, """
Vertragsnummer;VN Nachname, VN Vorname;Art;Beginn;Gutschrift;Lastschrift
AB-123;Muster, Max;AP;01.03.2024;100,50;0,00
AB-123;Muster, Max;BP;01.03.2024;0,00;-20,25
CD-456;Schmidt, Eva;BP;01.03.2024;10,00;
ZZ-999;Niemand, Nina;AP;01.03.2024;50,00;0
"""),
        F("DirektAssekuranz", "=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;50,00", """
Vers. Nummer;Vers. Nehmer;Fällig von;Netto;PROV
AB-123;Muster;01.03.2024;1000,00;100,50
AB-123;Muster;01.03.2024;-1000,00;-20,25
;;;;80,25
ZZ-999;Niemand;01.03.2024;500,00;50,00
"""),
        F("Domcura", "=EAP", "1000:EAP:80,25:01.03.2024", Fremd, """
VERTRAG;VN_NAME1;NV_NAME2;VON;PROVISION
AB-123;Muster;Max;01.03.2024;100,50
AB-123;Muster;Max;01.03.2024;-20,25
ZZ-999;Niemand;Nina;01.03.2024;50,00
"""),
        F("FriendsProvident", "AC=EAP,ACDyn=DYN", "1000:DYN:7,00:01.03.2024 1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Kind;50,00", """
VS-Nr.;VN;VP;Beginn;Art;Typ;Änderung;Courtage
AB-123;Muster;Muster;01.06.2023;AC;;01.03.2024;100,50
AB-123;Muster;Muster;01.06.2023;AC;Einmal;01.03.2024;-20,25
AB-123;Muster;Muster;01.06.2023;AC;DYN;01.03.2024;7,00
ZZ-999;Niemand;Kind;01.01.2024;AC;;01.03.2024;50,00
"""),
        F("Generali", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Kind;50,00", """
Kunde;Versicherte Person;VSNR;ProvArt;ProvCourt;Fälligvon;Laufzeitvon;;;;;Sparte
Muster;Muster;10AB-1237;AP;100,50;01.03.2024;01.06.2023;;;;;L
Muster;Muster;AB-123;AP;-20,25;01.03.2024;01.06.2023;;;;;S
Niemand;Kind;ZZ-999;AP;50,00;01.03.2024;01.01.2024;;;;;S
"""),
        F("Gothaer", "AP=EAP", "1000:EAP:80,25:01.03.2024 1001:EAP:10,00:01.03.2024", Fremd + ";Niemand;50,00", """
GOTHAER PROVISIONSDATEN 03/2024
100;;;;4711AB-123;;4711;;;;;;;;;;;;;;;;;999,00
400;;;;4711AB-123;;4711;;;;01.03.2024;;;;;;;;;;;;;100,50;;;;Muster;;;;;;;;AP
400;;;;CD-456;;;;;;01.03.2024;;;;;;;;;;;;;10,00;;;;Schmidt;;;;;;;;AP
400;;;;4711AB-123;;4711;;;;01.03.2024;;;;;;;;;;;;;-20,25;;;;Muster;;;;;;;;AP
400;;;;4711ZZ-999;;4711;;;;01.03.2024;;;;;;;;;;;;;50,00;;;;Niemand;;;;;;;;AP
"""),
        F("HDI", "AP=EAP", "1000:EAP:80,25:01.03.2024 1001:EAP:10,00:15.03.2024", Fremd + ";Niemand;Nina;50,00", """
K;;AB-0123-9;;;Muster;Max;;;;;;;;;;;;;;01.06.2023;;;;;;;;;;100,50;;;;;;;;;;;;;;;05.03.2024;;;01.03.2024;;;;AP
K;;AB-0123-9;;;Muster;Max;;;;;;;;;;;;;;01.06.2023;;;;;;;;;;-20,25;;;;;;;;;;;;;;;05.03.2024;;;01.03.2024;;;;AP
K;;CD-456;;;Schmidt;Eva;;;;;;;;;;;;;;01.06.2023;;;;;;;;;;10,00;;;;;;;;;;;;;;;15.03.2024;;;;;;;AP
S;;AB-0123-9;;;Muster;Max;;;;;;;;;;;;;;01.06.2023;;;;;;;;;;999,00;;;;;;;;;;;;;;;05.03.2024;;;01.03.2024;;;;AP
K;;ZZ-999;;;Niemand;Nina;;;;;;;;;;;;;;01.06.2023;;;;;;;;;;50,00;;;;;;;;;;;;;;;05.03.2024;;;01.03.2024;;;;AP
"""),
        F("HamburgerFeuerkasse", "AP=EAP,BP=FAP", "1000:EAP:80,25:01.03.2024", Fremd, """
Hamburger Feuerkasse
Provisionsabrechnung 03/2024
VSNR;Kunde;Art;Datum;Betrag
AB-123;Muster;;;;;;;;;;;;;;;AP;;01.03.2024;;;;;100,50
AB-123;Muster;;;;;;;;;;;;;;;BP;;01.03.2024;;;;;-20,25
ZZ-999;Niemand;;;;;;;;;;;;;;;AP;;01.03.2024;;;;;50,00
"""),
        F("HanseMerkur", "AP=EAP,BP=FAP", "1000:EAP:80,25:01.03.2024", Fremd, """
VSNR;Name_VN;Vorname_VN;Prov_Art;Verrechnung_Von;Provision_brutto
AB-123;Muster;Max;AP;01.03.2024;100,50;
AB-123;Muster;Max;BP;01.03.2024;-20,25;
ZZ-999;Niemand;Nina;AP;01.03.2024;50,00;
"""),
        F("Helvetia", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;50,00", """
Nr;VS-Nr;VN;Zeitraum;;;;;;Grundlage;;;;;;Vergütung
1;AB-123;Muster;01.03.2024;;;;;;AP;;;;;;100,50;;
2;AB-123;Muster;01.03.2024;;;;;;AP;;;;;;-20,25;;
3;ZZ-999;Niemand;01.03.2024;;;;;;AP;;;;;;50,00;;
;;
;;
"""),
        F("Helvetia_LEBEN", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;50,00", """
Nr;VN;VS-Nr;;;;Zeitraum;;Grundlage;;Vergütung
1;Muster;00AB-123;;;;01.03.2024;;AP;;100,50
2;Muster;00AB-123;;;;01.03.2024;;AP;;-20,25
3;Niemand;00ZZ-999;;;;01.03.2024;;AP;;50,00
;;
;;
;;
;;
;;
"""),
        F("Ideal", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd, """
VNR;Name-VN;Beginn;Anlass;Wertdat;Soll;Haben
AB-123;Muster;01.06.2023;AP;01.03.2024;;100,50
AB-123;Muster;01.06.2023;AP;01.03.2024;20,25;0
ZZ-999;Niemand;01.01.2024;AP;01.03.2024;0;50,00
"""),
        F("Inter", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Kind;50,00", """
VERTRAGSNR;VN_NAME;VP_NAME;BEG_AEDAT;GESCHAEFTSFALL;ABR_ZT_VON;VERGUETUNG
AB-123;Muster;Muster;01.06.2023;AP;01.03.2024;100,50
AB-123;Muster;Muster;01.06.2023;AP;01.03.2024;-20,25
ZZ-999;Niemand;Kind;01.01.2024;AP;01.03.2024;50,00
"""),
        F("InterRisk", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Nina;50,00", """
Vertragsnummer;Name VN;Vorname VN;Zeitraum Erhebung von;Buchungsvermerk;Abrechnungsdatum;Provisionsbetrag
AB-123;Muster;Max;01.06.2023;AP;01.03.2024;100,50
AB-123;Muster;Max;01.06.2023;AP;01.03.2024;-20,25
ZZ-999;Niemand;Nina;01.01.2024;AP;01.03.2024;50,00
"""),
        F("Interlloyd", "=EAP", "1000:EAP:80,25:01.03.2024", Fremd, """
Interlloyd Courtageabrechnung
Vermittler 4711

Vertrags-Nr.;Name;Vorname;Erh. von;Courtage
AB-123;Muster;Max;01.03.2024;100,50
AB-123;Muster;Max;01.03.2024;-20,25
ZZ-999;Niemand;Nina;01.03.2024;50,00
"""),
        F("Itzehoer", "=EAP", "1000:EAP:80,25:01.03.2024", Fremd, """
Itzehoer Versicherungen
Courtageabrechnung
Vermittler 4711
Zeitraum 03/2024


Seite 1
VSNR;VN-Name;von;Prov.(€)
AB-123;Muster;01.03.2024;100,50
AB-123;Muster;01.03.2024;-20,25
ZZ-999;Niemand;01.03.2024;50,00
;;;
Summe;;;130,25
;;;
Seite 1 von 1
Itzehoer Versicherungen
Stand 31.03.2024
"""),
        F("KonzeptMarketing", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand", """
KonzeptMarketing Abrechnung 03/2024
VS-Nr;Vers.-Nehmer;Beginn;Abr.-Art;Fällig;Gesamt
AB-123;Muster;01.06.2023;AP;01.03.2024;100,50
AB-123;Muster;01.06.2023;AP;01.04.2024;-20,25
;Zwischensumme;;;;80,25
ZZ-999;Niemand;01.01.2024;AP;01.03.2024;50,00

Summe;;;;;130,25

Vermittler 4711
Stand 31.03.2024
"""),
        F("LiechtensteinLife", "AP=EAP", "1000:EAP:5,00: 1000:EAP:80,25:", Fremd + ";Niemand;Kind;50,00", """
FV;VN Name;VP Name;Beginn;Art;Kaufpreis
AB-123;Muster;Muster;01.06.2023;AP;100,50
AB-123;Muster;Muster;01.06.2023;AP;-20,25
AB-123;Muster;Kind;01.06.2023;AP;5,00
;;;;;85,25
ZZ-999;Niemand;Kind;01.01.2024;AP;50,00
"""),
        F("LiechtensteinLife0819", "AP=EAP", "1000:EAP:80,25:", Fremd + ";Niemand;50,00", """
FV;VN Name;Beginn;Art;Kaufpreis
AB-123;Muster;01.06.2023;AP;100,50
AB-123;Muster;01.06.2023;BP;-20,25
;;;;80,25
ZZ-999;Niemand;01.01.2024;AP;50,00
"""),
        F("MailoAG", "AP=EAP,BP=FAP", "1000:EAP:80,25:01.03.2024 1000:FAP:7,00:01.03.2024", Fremd, """
Versicherungsscheinnummer;Versicherungsnehmer;Provisionsart;Fälligkeitsdatum;Courtage
AB-123;Muster;AP;01.03.2024;100,50
AB-123;Muster;AP;01.03.2024;-20,25
AB-123;Muster;BP;01.03.2024;7,00
ZZ-999;Niemand;AP;01.03.2024;50,00
"""),
        F("Manuell", "", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Nina;30,00;Sach", """
PoliceNr;Name;Vorname;Beginn;Beitrag;Sparte;PROVART;Faelligkeit;Netto
AB-123;Muster;Max;01.06.2023;50,00;Leben;EAP;01.03.2024;100,50
AB-123;Muster;Max;01.06.2023;50,00;Leben;EAP;01.03.2024;-20,25
;;;;;;;;80,25
ZZ-999;Niemand;Nina;01.01.2024;30,00;Sach;EAP;01.03.2024;50,00
"""),
        F("NV", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd, """
POLICEN_NR;ART;FAELLIGKEIT;PROVISION;VON
AB-123;AP;01.03.2024;100,50;01.01.2024
AB-123;AP;01.03.2024;-20,25;01.01.2024
ZZ-999;AP;01.03.2024;50,00;01.01.2024
"""),
        F("Netfonds2", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Nina;AP;50,00;B1;Fonds B;1234.50", """
Depotnummer;Kunde Nachname;Kunde Vorname;Fondsname;WKN;ISIN;Bewertungsbasis;Eigen/Overhead;Provisionsart;Transaktionsdatum;Provision(Netto) (Euro);Vertrag
AB-123;Muster;Max;Fonds A;A1;DE1;500,00;Eigen;AP;01.03.2024;100,50;x
AB-123;Muster;Max;Fonds A;A1;DE1;500,00;Eigen;AP;02.03.2024;-20,25;x
ZZ-999;Niemand;Nina;Fonds B;B1;DE2;1.234,50;Eigen;AP;01.03.2024;50,00;x
"""),
        F("Nuernberger", "AP=EAP,AP D=DYN", "1000:EAP:80,25:01.03.2024 1001:DYN:10,00:01.03.2024", Fremd + ";Niemand;Nina;50,00", """
SPARTE;VSNR;VN_NAME;VN_VORNAME;VERTRAGSBEGINN;HAUPTFAELLIGKEIT;PROVISIONSART;DYNAMIK;TEILPROVISION
Krankenversicherung;00AB-123;Muster;Max;01.06.2023;01.03.2024;AP;;-100,50
Krankenversicherung;00AB-123;Muster;Max;01.06.2023;01.03.2024;AP;;20,25
Leben;CD-456;Schmidt;Eva;01.08.2023;01.03.2024;AP;D;-10,00
;;;;;;;;-80,25
Leben;ZZ-999;Niemand;Nina;01.01.2024;01.03.2024;AP;;-50,00
"""),
        F("OstanglerBrandgilde", "AP=EAP,BP=FAP", "1000:EAP:80,25:01.03.2024 1000:FAP:7,00:01.03.2024", Fremd + ";Niemand;Nina;50,00", """
Agt;VSNR;Sparte;Art
;AB-123;;;;AP;;;;;100,50;01.03.2024;;;;Muster;;Max
;AB-123;;;;AP;;;;;-20,25;01.03.2024;;;;Muster;;Max
;AB-123;;;;BP;;;;;7,00;01.03.2024;;;;Muster;;Max
;ZZ-999;;;;AP;;;;;50,00;01.03.2024;;;;Niemand;;Nina
"""),
        F("RV_Kravag_Condor", "AP=EAP,BP=FAP", "1000:EAP:80,25:01.03.2024", "Kein Vertrag zur Police 5000000999 gefunden;Niemand;50,00", """
ag;vsnr;vn_name;prov_art;beg_wirk_dat;prov_betr
5;1234;Muster;AP;01.03.2024;100,50
5;1234;Muster;BP;01.03.2024;-20,25
5;999;Niemand;AP;01.03.2024;50,00
""", "5000001234"),
        F("Rhion", "AP=EAP", "1000:EAP:7,00:01.01.1900 1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;50,00", """
Vertrag;Versicherungsnehmer;Grund;Erhebungs Zeitraum;Courtagebetrag
AB-123;Muster;AP;01.03.2024-31.03.2024;100,50
AB-123;Muster;AP;01.03.2024-31.03.2024;-20,25
AB-123;Muster;AP;03/2024;7,00
ZZ-999;Niemand;AP;01.03.2024-31.03.2024;50,00
"""),
        F("Skandia", "APNeu=EAP,APDyn=DYN", "1000:EAP:80,25:01.03.2024 1001:DYN:10,00:01.03.2024", Fremd + ";Nina;Niemand;50,00", """
vers.-Nr.;vn-vorname;vn-nachname;faellig;ab_datum;provisionsart;gevo;gutschrift/storno
AB-123;Max;Muster;01.06.2023;01.03.2024;AP;Neu;100,50
AB-123;Max;Muster;01.06.2023;01.03.2024;AP;Neu;-20,25
CD-456;Eva;Schmidt;01.08.2023;01.03.2024;AP;Dyn;10,00
;;;;;;;90,25
ZZ-999;Nina;Niemand;01.01.2024;01.03.2024;AP;Neu;50,00
"""),
        F("StandardLife", "AP=EAP,APE=ERH", "1000:EAP:80,25:01.03.2024 1000:ERH:7,00:01.03.2024", Fremd + ";Niemand;50,00", """
D_Name1;D_PoliceNr;D_VersNehmer;D_VersBeginn;D_PTyp;D_Nachtragsanlass;D_Faelligkeit;D_Provision
Prov;AB-123;Muster;01.06.2023;AP;;01.03.2024;100,50
Prov;AB-123;Muster;01.06.2023;AP;;01.03.2024;-20,25
Prov;AB-123;Muster;01.06.2023;AP;E;01.03.2024;7,00
;Summe;;;AP;;;87,25
Prov;ZZ-999;Niemand;01.01.2024;AP;;01.03.2024;50,00
"""),
        F("Stuttgarter", "45120=EAP,11120=FAP", "1000:EAP:80:01.03.2024 1001:FAP:10:01.03.2024", Fremd + ";Niemand;50", """
OZ4;;;AB-123;230601;;1;;20;;;;45;Muster;0001000+;;0000100+;2403
OZ4;;;AB-123;230601;;1;;20;;;;45;Muster;0002000-;;0000020-;2403
OZ4;;;AB-123;230601;;1;;20;;;;45;Muster;0000000+;;0000000+;2403
OZ4;;;AB-123;230601;;1;;20;;;;31;Muster;0001000+;;0000500+;2403
OZ4;;;CD-456;230601;;1;;20;;;;11;Schmidt;0002000+;;0000010+;2403
OZ1;;;AB-123;230601;;1;;20;;;;45;Muster;0001000+;;0000700+;2403
OZ4;;;ZZ-999;230601;;1;;20;;;;45;Niemand;0000500+;;0000050+;2403
"""),
        F("VHV", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;Nina;50,00", """
VHV Vermittlerabrechnung
Agentur 4711
Zeitraum 03/2024

Agentur;Vers.Schein-Nr.;B-A;Datum von;Bu - Datum;Prov.Betrag;;;;;;;Name 2;Name 1
4711;AB-123;AP;01.06.2023;01.03.2024;100,50;;;;;;;Max;Muster
4711;AB-123;AP;01.06.2023;01.03.2024;-20,25;;;;;;;Max;Muster
4711;;AP;;01.03.2024;5,00;;;;;;;;Bestandspflege
4711;ZZ-999;AP;01.01.2024;01.03.2024;50,00;;;;;;;Nina;Niemand
;;;;;85,25
"""),
        F("Vema", "AP=EAP,BP=FAP", "1000:EAP:80,25:01.03.2024 1000:FAP:7,00:01.03.2024", Fremd, """
Vertragsnummer;VN Nachname;VN Vorname;Provisionsart;Fälligkeit;Courtage
AB-123;Muster;Max;AP;01.03.2024;100,50
AB-123;Muster;Max;AP;01.03.2024;-20,25
AB-123;Muster;Max;BP;01.03.2024;7,00
ZZ-999;Niemand;Nina;AP;01.03.2024;50,00
"""),
        F("Volkswohlbund", "AP=EAP", "1000:EAP:7,00:01.03.2024 1000:EAP:80,25:01.03.2024", Fremd + ";Nina Niemand ;Kai Kind ;50,00 | Kein Vertrag zur Police ZZ-998 gefunden;Nobis;Kai Kind ;5,00", """
VNR;VN;VNGB;PLZ;VP;VPGB;BEG;AART;IPZEDT;PROV;GUT;LAST
000AB-123;Muster (Max);01.01.1970;12345;Muster (Max);01.01.1970;01.06.2023;AP;01.03.2024;1000;100,50;0
000AB-123;Muster (Max);01.01.1970;12345;Muster (Max);01.01.1970;01.06.2023;AP;01.03.2024;1000;;20,25
000AB-123;Muster (Max);01.01.1970;12345;Muster (Max);01.01.1970;01.06.2023;AP;01.03.2024;2000;7,00;
00ZZ-999;Niemand (Nina);01.01.1980;54321;Kind (Kai);01.01.2010;01.01.2024;AP;01.03.2024;500;50,00;0
00ZZ-998;Nobis;01.01.1980;54321;Kind (Kai);01.01.2010;01.01.2024;AP;01.03.2024;500;5,00;0
"""),
        F("Wuerttembergische", "AP=EAP", "1000:EAP:80,25:01.03.2024", Fremd + ";Niemand;50,00", """
Württembergische Versicherung AG
Provisionsabrechnung 03/2024
Agentur 4711






Versicherungs-Nr.;Vertrag;Name VN;Cour. Art;Fäll. Dat Vertrag;Betrag
AB-123;Leben;Muster;AP;01.03.2024;100,50
AB-123;Leben;Muster;AP;01.03.2024;-20,25
;;Zwischensumme;;;80,25
ZZ-999;Leben;Niemand;AP;01.03.2024;50,00
"""),
        F("Zuerich", "APNeu=EAP,APStorno=STO", "1000:EAP:80,25:01.03.2024 1000:STO:-7,00:01.03.2024", Fremd + ";Niemand;50,00", """
VSNR/Stamm-Nr;VN / Buchungstext;Provisionsart;Grund;Beginn/Fälligkeit;Provision
AB-123;Muster;AP;Neu;01.03.2024;100,50
AB-123;Muster;AP;Neu;01.03.2024;-20,25
AB-123;Muster;AP;Storno;01.03.2024;-7,00
ZZ-999;Niemand;AP;Neu;01.03.2024;50,00
"""),
    ];

    /// <summary>
    /// The expected groups show how rows combine. AdamRiese keeps AB-123's 01.04 row as its own
    /// group, while KonzeptMarketing adds its 01.04 row to the 01.03 group. AlteLeipziger's CD-456
    /// rows differ in BWS and stay apart, as do Volkswohlbund's rows with PROV 1000 and 2000 and
    /// LiechtensteinLife's row with another VP name. In Ammerlaender, Dela, HamburgerFeuerkasse,
    /// HanseMerkur, LiechtensteinLife0819 and RV_Kravag_Condor, AB-123's negative BP row falls into
    /// the EAP group, while a positive BP row forms its own FAP group.
    /// </summary>
    [Theory, MemberData(nameof(Faelle))]
    public void ImporterLiestSeineAbrechnung(string importer, string mapping, string gruppen, string fehler, string inhalt, string police1000)
    {
        // Turns "AP=EAP,BP=FAP" into (importer, AP, EAP) and (importer, BP, FAP), keyed by the
        // class name. "=EAP" yields an empty code, and "" yields no row. The expected groups show
        // codes built from two columns: Skandia's AP with gevo Neu or Dyn matches APNeu or APDyn,
        // and Nuernberger's AP with DYNAMIK D matches "AP D". Zuerich's AP with Grund Storno
        // matches APStorno, and StandardLife's AP with Nachtragsanlass E matches APE.
        // FriendsProvident puts both its untyped and its Einmal AC rows under AC.
        ImportTests.Bestand(db, [.. mapping.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(m => m.Split('=')).Select(m => (importer, m[0], m[1]))]);
        // Only RV_Kravag_Condor sets this. Its file carries ag 5 and vsnr 1234, and the expected
        // police numbers 5000001234 and 5000000999 are ag followed by vsnr padded with zeros to
        // nine digits.
        if (police1000 != null)
            db.Ausfuehren("UPDATE Vertraege SET Policenummer = @p WHERE ID = 1000", "@p", police1000);
        File.WriteAllText(datei, inhalt, Ansi);

        // Looks up CaldeNex.<importer> in the assembly that defines ProvImporto and calls its
        // constructor that takes the file path. If no class of that name exists, GetType returns
        // null and CreateInstance throws.
        var importo = (ProvImporto)Activator.CreateInstance(typeof(ProvImporto).Assembly.GetType("CaldeNex." + importer), datei);
        // The expected groups show police numbers matched inside longer text. Generali's
        // 10AB-1237, Gothaer's 4711AB-123, HDI's AB-0123-9 and the zero-prefixed numbers of
        // Helvetia_LEBEN, Nuernberger and Volkswohlbund all land on contract 1000.
        var ergebnis = importo.Importieren(1, VertraegeManager.VertragsstatusVerhalten.Vertrag);

        // Groups are formatted as text, sorted ordinally and joined with spaces, so 1000:DYN comes
        // before 1000:EAP whatever the import order. Netto prints in the de-DE culture that
        // TestDatenbank sets, with its own decimal places: Stuttgarter's 0000100+ and 0000020-
        // give 80. A missing due date prints as empty (LiechtensteinLife), and Rhion's 03/2024 row
        // yields 01.01.1900. Deductions arrive as a minus sign, as a Soll or LAST column (Ideal,
        // Volkswohlbund), or with the sign flipped (Nuernberger).
        Assert.Equal(gruppen, string.Join(" ", ergebnis.Select(g => $"{g.Vertrag.ID}:{g.Provisionsart}:{g.Netto}:{g.Faelligkeit:dd.MM.yyyy}").Order(StringComparer.Ordinal)));
        // Skip(1) drops the header line, and " | " joins several messages; Volkswohlbund has two,
        // since ZZ-998 with VN Nobis fails as well. The columns after the message vary: CanadaLife
        // adds VN and VP names, Manuell adds Beitrag and Sparte, and Netfonds2 prints
        // Bewertungsbasis 1.234,50 as 1234.50. VHV's row without a police, and Stuttgarter's rows
        // with code 31 or record OZ1, appear neither as groups nor as errors.
        Assert.Equal(fehler, string.Join(" | ", importo.Fehlerliste.Skip(1)));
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
