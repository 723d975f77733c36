-- Tabellen und Spalten, die CaldeNex und Alnolin.Abrechnung lesen und schreiben (SQL Server-Typen).

CREATE TABLE Mandanten (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Holding decimal(18,0) NULL,
    Nummer varchar(20) NULL,
    Hauptkonto decimal(18,0) NULL,
    ZufuehrerVorgesetzt bit NULL,
    ProvFuerAusgeschiedene bit NULL,
    Vertriebskonto decimal(18,0) NULL,
    Pauschempfaenger decimal(18,0) NULL
);

CREATE TABLE Mitarbeiter (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Name varchar(100) NULL,
    Vorname varchar(100) NULL,
    Titel varchar(50) NULL,
    Taetigkeit varchar(50) NULL,
    Status varchar(50) NULL
);

CREATE TABLE Person (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Name varchar(100) NULL,
    Vorname varchar(100) NULL
);

CREATE TABLE Kunden (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Mitarbeiter decimal(18,0) NULL,
    Person decimal(18,0) NULL,
    SGIgnorieren bit NULL
);

CREATE TABLE KundenPersonen (
    KundenID decimal(18,0) NOT NULL,
    PersonID decimal(18,0) NOT NULL
);

CREATE TABLE Produkte (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    WKN varchar(20) NULL,
    ISIN varchar(20) NULL,
    Sparte varchar(50) NULL,
    Spartengruppe varchar(50) NULL
);

CREATE TABLE Zahlweisen (
    Kurz varchar(5) NOT NULL PRIMARY KEY,
    Lang varchar(50) NULL
);

CREATE TABLE Vertraege (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Policenummer varchar(50) NULL,
    Antragsnummer varchar(50) NULL,
    Antragsdatum datetime NULL,
    Beginndatum datetime NULL,
    Person decimal(18,0) NULL,
    Kunden decimal(18,0) NULL,
    Gesellschaften decimal(18,0) NULL,
    Mandanten decimal(18,0) NULL,
    Mitarbeiter decimal(18,0) NULL,
    Mitarbeiter2 decimal(18,0) NULL,
    Produkte decimal(18,0) NULL,
    Zahlweise varchar(5) NULL,
    Beitrag decimal(18,2) NULL,
    Vermittlerprozente decimal(18,2) NULL,
    Einheiten decimal(18,2) NULL,
    Wertungssumme decimal(18,2) NULL,
    Vermittlernummer varchar(50) NULL,
    DV1trotzAV2 bit NULL
);

CREATE TABLE SparteInvestment (
    Vertraege decimal(18,0) NOT NULL,
    WKN varchar(20) NULL
);

CREATE TABLE Vertragsstati (
    Art varchar(50) NOT NULL PRIMARY KEY,
    Gruppe varchar(50) NULL
);

CREATE TABLE Vertragsstatus (
    Vertraege decimal(18,0) NOT NULL,
    Status varchar(50) NOT NULL,
    Datum datetime NOT NULL,
    Gueltigbis datetime NOT NULL
);

CREATE TABLE Provisionsartmapping (
    Importer varchar(50) NOT NULL,
    ProvGesellschaft varchar(100) NOT NULL,
    ProvAlnolin varchar(20) NOT NULL
);

-- Abrechnung: Freigaben, Formeln, Prozente, Stufen, Struktur, Buchungen.

CREATE TABLE tabellen (
    name varchar(50) NOT NULL PRIMARY KEY,
    maxid decimal(18,0) NOT NULL
);

CREATE TABLE Gesellschaften (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Umsatzsteuer decimal(5,2) NULL,
    Name varchar(100) NULL,
    Nummer varchar(20) NULL
);

CREATE TABLE Provisionseingang (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Vertraege decimal(18,0) NOT NULL,
    Art varchar(10) NULL,
    StornierteID decimal(18,0) NULL,
    Sollbetrag decimal(18,2) NULL,
    Istbetrag decimal(18,2) NULL,
    Team1 decimal(18,2) NULL,
    Team2 decimal(18,2) NULL,
    Override decimal(18,2) NULL,
    Faelligkeit datetime NULL,
    Freigabedatum datetime NULL,
    Abrechdatum datetime NULL,
    Stornoprozente decimal(18,4) NULL,
    Username varchar(50) NULL,
    Abrechnungsnummer decimal(18,0) NULL,
    Mandanten decimal(18,0) NULL,
    Einheiten decimal(18,2) NULL,
    Auftrag decimal(18,0) NULL
);

CREATE TABLE Sammelfreigabe (
    ID int NOT NULL PRIMARY KEY,
    Mandanten decimal(18,0) NOT NULL,
    Titel varchar(100) NULL,
    Abfrage varchar(MAX) NOT NULL,
    Art tinyint NOT NULL,
    Provisionsart varchar(10) NOT NULL
);

CREATE TABLE Provisionsformel (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Mandanten decimal(18,0) NOT NULL,
    Produkte decimal(18,0) NOT NULL,
    Provisionsart varchar(10) NOT NULL,
    beginn datetime NULL,
    ende datetime NULL,
    Stornoprozente decimal(18,4) NULL,
    Geldeingang decimal(18,0) NULL,
    Verteilungsart varchar(20) NULL,
    Vorlaufzeit int NULL,
    Eingang varchar(MAX) NULL,
    Ausgang varchar(MAX) NULL,
    Faktor varchar(MAX) NULL,
    FaktorDatum datetime NULL,
    UpdateDatum datetime NULL
);

CREATE TABLE VertragsKonstanten (
    VertragsID decimal(18,0) NOT NULL PRIMARY KEY,
    Jahresbeitrag decimal(18,2) NULL,
    Laufzeit int NULL
);

CREATE TABLE Prozente (
    Mandanten decimal(18,0) NOT NULL,
    Mitarbeiter decimal(18,0) NULL,
    Produkt decimal(18,0) NULL,
    Stufe decimal(18,0) NULL,
    ProvArt varchar(10) NULL,
    Sparte varchar(50) NULL,
    Spartengruppe varchar(50) NULL,
    GueltigAb datetime NOT NULL,
    GueltigBis datetime NOT NULL,
    Prozent decimal(18,4) NOT NULL,
    BPProzent decimal(18,4) NOT NULL,
    Stornoreserve decimal(18,4) NOT NULL,
    Pauschal decimal(1,0) NULL,
    Formel varchar(MAX) NULL
);

CREATE TABLE Karriereplan (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Mandanten decimal(18,0) NOT NULL,
    SPTeilung bit NULL
);

CREATE TABLE Mitarbeiterstufe (
    Mitarbeiter decimal(18,0) NOT NULL,
    Karriereplan decimal(18,0) NOT NULL,
    Beginn datetime NOT NULL,
    Ende datetime NOT NULL
);

CREATE TABLE Mitarbeitermandant (
    Mitarbeiter decimal(18,0) NOT NULL,
    Mandant decimal(18,0) NOT NULL,
    Eintritt datetime NOT NULL,
    Austritt datetime NOT NULL,
    WeiterAbrechnen bit NULL
);

CREATE TABLE Mitarbeiterstruktur (
    Mitarbeiter decimal(18,0) NOT NULL,
    Vorgesetzter decimal(18,0) NOT NULL,
    Mandant decimal(18,0) NOT NULL,
    Beginn datetime NOT NULL,
    Ende datetime NOT NULL,
    Status varchar(50) NULL
);

CREATE TABLE Mitarbeiterzusatz (
    Mitarbeiter decimal(18,0) NOT NULL,
    Art varchar(50) NOT NULL,
    Wert varchar(50) NULL
);

CREATE TABLE Kleinunternehmer (
    Mitarbeiter decimal(18,0) NOT NULL,
    Seit datetime NOT NULL,
    Kleinunternehmer bit NOT NULL
);

CREATE TABLE Direktvertraege (
    Mitarbeiter decimal(18,0) NOT NULL,
    Gesellschaften decimal(18,0) NOT NULL,
    Beginn datetime NOT NULL,
    Ende datetime NOT NULL,
    SP smallint NULL,
    Spartengruppe varchar(50) NULL,
    Mitarbeiternummer varchar(50) NULL
);

CREATE TABLE Nacharbeiten (
    Vertraege decimal(18,0) NOT NULL,
    Grund varchar(50) NULL,
    Datum datetime NULL,
    ErledigTermin datetime NULL,
    Erledigtdatum datetime NULL,
    NurInfo bit NULL
);

CREATE TABLE Betreuungsgrund (
    Grund varchar(50) NOT NULL PRIMARY KEY,
    Gruppe varchar(10) NULL
);

CREATE TABLE bAV (
    BAV_VPRef decimal(18,0) NOT NULL,
    BAV_Finanzierungdurch varchar(50) NULL
);

CREATE TABLE VersLV (
    LV_PoliceRef decimal(18,0) NOT NULL,
    LV_VersPerson decimal(18,0) NULL,
    LV_Foerderungsart varchar(20) NULL
);

CREATE TABLE Gespraechsprotokoll (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Kunden decimal(18,0) NOT NULL,
    Datum datetime NOT NULL
);

CREATE TABLE BER_Beratung (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Kunde decimal(18,0) NOT NULL
);

CREATE TABLE BER_Termin (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Beratung decimal(18,0) NOT NULL,
    Zeit datetime NOT NULL
);

CREATE TABLE DMS_Dokument (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Signiert int NULL
);

CREATE TABLE DMS_Relation (
    Dokument decimal(18,0) NOT NULL,
    Relation varchar(50) NOT NULL,
    Pointer decimal(18,0) NULL,
    Erstellt datetime NULL
);

CREATE TABLE Eingaenge (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Provisionseingang decimal(18,0) NOT NULL,
    Vertraege decimal(18,0) NOT NULL,
    Mandanten decimal(18,0) NOT NULL,
    Geldeingang decimal(18,0) NOT NULL,
    Art varchar(10) NULL,
    Abrechdatum datetime NULL,
    Betrag decimal(18,2) NOT NULL,
    Umsatzsteuer decimal(18,2) NOT NULL,
    Gesellschaften decimal(18,0) NULL,
    Username varchar(50) NULL
);

CREATE TABLE Ausgaenge (
    ID decimal(18,0) NOT NULL PRIMARY KEY,
    Provisionseingang decimal(18,0) NOT NULL,
    Vertraege decimal(18,0) NOT NULL,
    Mandanten decimal(18,0) NOT NULL,
    Geldeingang decimal(18,0) NOT NULL,
    Art varchar(10) NULL,
    Abrechdatum datetime NULL,
    Mitarbeiter decimal(18,0) NOT NULL,
    Brutto decimal(18,2) NOT NULL,
    Netto decimal(18,2) NOT NULL,
    Stornoreserve decimal(18,2) NOT NULL,
    Einheiten decimal(18,2) NOT NULL,
    Direktprovision decimal(18,2) NULL,
    Umsatzsteuer decimal(18,2) NOT NULL,
    Beteiligungsart char(1) NOT NULL,
    Quelle decimal(18,0) NULL,
    Rolle tinyint NULL,
    Username varchar(50) NULL
);
