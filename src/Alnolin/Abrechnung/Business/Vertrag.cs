using System.Data;
using System.Data.Common;
using BJ.DB;
using Alnolin.DBSpecial.Helper;
using Alnolin.DBSpecial.Helper.Kunde;

namespace Alnolin.Abrechnung.Business;

/// <summary>
/// Ein abzurechnender Vertrag mit den Daten, die Freigabe und Abrechnung brauchen; er gehört zu dem
/// DataManager, der ihn geladen hat, und sammelt die Fehler seiner Abrechnungen.
/// </summary>
public class Vertrag
{
    /// <summary>
    /// Ergebnis der Prozentesuche für einen Mitarbeiter.
    /// </summary>
    public class Prozentesuchergebnis
    {
        /// <summary>
        /// Kumulierter Strukturprozentsatz; bei BP der BP-Prozentsatz.
        /// </summary>
        public decimal Prozent { get; }
        /// <summary>
        /// Faktor auf die Stornoprozente der Formel.
        /// </summary>
        public decimal Stornofaktor { get; }
        /// <summary>
        /// Formel der Pauschalprovision; null, wenn es keine gibt.
        /// </summary>
        public string? Pauschformel { get; }

        public Prozentesuchergebnis(decimal prozent, decimal stornofaktor, string? pauschformel)
        {
            Prozent = prozent;
            Stornofaktor = stornofaktor;
            Pauschformel = pauschformel;
        }
    }

    /// <summary>
    /// Ergebnis von CheckProvAll: je Vertrag die Probleme, die einer Freigabe entgegenstehen.
    /// </summary>
    public class ProvInfosAll
    {
        public record Meldung(string Text);

        public class Probleme
        {
            public List<Meldung> Meldungen { get; } = new();
        }

        public Dictionary<decimal, Probleme> VertragsProbleme { get; } = new();
    }

    private readonly List<(Freigabe Freigabe, Exception? Ausnahme, string Meldung)> Fehler = new();

    public DataManager dm { get; private set; }
    public decimal ID { get; private set; }
    public decimal Mandant { get; private set; }
    /// <summary>
    /// Die Holding des Mandanten, sonst der Mandant selbst.
    /// </summary>
    public decimal HoldingMandant { get; private set; }
    /// <summary>
    /// Hauptkonto des Mandanten; ein nicht festgelegtes (negatives) macht die Buchung unmöglich.
    /// </summary>
    public decimal Hauptkonto
    {
        get
        {
            decimal konto = dm.ManEinstellungen.HauptkontoFor(Mandant);
            return konto >= 0 ? konto : throw AbrechnungsException.Fachlich($"Für den Mandanten {Mandant} ist kein Hauptkonto festgelegt!");
        }
    }
    public decimal Produkt { get; private set; }
    public decimal Gesellschaft { get; private set; }
    public string Sparte { get; private set; }
    public string Spartengruppe { get; private set; }
    public decimal AV1 { get; private set; }
    /// <summary>
    /// 0, wenn es keinen zweiten Vermittler gibt.
    /// </summary>
    public decimal AV2 { get; private set; }
    public decimal Kunde { get; private set; }
    public DateTime Antragsdatum { get; private set; }
    public decimal Vermittlerprozente { get; private set; }
    public bool DV1trotzAV2 { get; private set; }
    /// <summary>
    /// Vermittlernummer, unter der der Vertrag bei der Gesellschaft eingereicht wurde.
    /// </summary>
    public string Vermittlernummer { get; private set; }

    /// <summary>
    /// Lädt die Verträge der Auswahl (vertragsIDs) des DataManagers, nach ID.
    /// </summary>
    internal static Dictionary<decimal, Vertrag> Laden(DataManager dm, IEnumerable<decimal> vertragsIDs)
    {
        string sql = "SELECT v.ID, v.Mandanten, IsNull(m.Holding, v.Mandanten) As Holding, v.Produkte, v.Gesellschaften, p.Sparte, p.Spartengruppe, " +
                     "v.Mitarbeiter, v.Mitarbeiter2, v.Kunden, v.Antragsdatum, v.Vermittlerprozente, v.DV1trotzAV2, v.Vermittlernummer " +
                     "FROM Vertraege v LEFT JOIN Produkte p ON p.ID = v.Produkte LEFT JOIN Mandanten m ON m.ID = v.Mandanten " +
                     "WHERE v.ID IN (SELECT VID FROM #VertragsIDs)";

        using DbConnection connection = ConnectionManager.GetConnection();
        connection.Inject(vertragsIDs, "#VertragsIDs");
        return connection.Fill(sql).AsEnumerable().Select(r => new Vertrag
        {
            dm = dm,
            ID = r.fd("ID"),
            Mandant = r.Get("Mandanten", 0m),
            HoldingMandant = r.Get("Holding", 0m),
            Produkt = r.Get("Produkte", 0m),
            Gesellschaft = r.Get("Gesellschaften", 0m),
            Sparte = r.Get("Sparte", "").Trim(),
            Spartengruppe = r.Get("Spartengruppe", "").Trim(),
            AV1 = r.Get("Mitarbeiter", 0m),
            AV2 = r.Get("Mitarbeiter2", 0m),
            Kunde = r.Get("Kunden", 0m),
            Antragsdatum = r.Get("Antragsdatum", DateTime.MinValue),
            Vermittlerprozente = r.Get("Vermittlerprozente", 0m),
            DV1trotzAV2 = r.Get("DV1trotzAV2", false),
            Vermittlernummer = r.Get("Vermittlernummer", "").Trim()
        }).ToDictionary(v => v.ID);
    }

    /// <summary>
    /// Hält einen Fehler der Abrechnung einer Freigabe fest; die Abrechnung gilt dann als gescheitert.
    /// </summary>
    public void logFehler(Exception? ex, Freigabe f, string meldung) => Fehler.Add((f, ex, meldung));

    internal List<(Exception? Ausnahme, string Meldung)> GetFehler(Freigabe f)
        => Fehler.Where(e => e.Freigabe == f).Select(e => (e.Ausnahme, e.Meldung)).ToList();

    /// <summary>
    /// Sucht unter den Prozenten des Mandanten den passenden Eintrag: gültig am Stichtag, Pauschal wie
    /// verlangt, und Mitarbeiter, Produkt, Stufe (-1 = alle) sowie Provisionsart, Sparte, Spartengruppe
    /// (leer = alle) passend. Der genaueste Eintrag gewinnt, in dieser Rangfolge der Merkmale.
    /// </summary>
    public Prozentesuchergebnis? ProzenteSuche(decimal mitarbeiter, decimal produkt, decimal mandant, string provisionsart, DateTime stichtag, int stufe, bool pauschal)
    {
        List<Prozente> prozente;
        try { prozente = dm.Prozente[mandant]; }
        catch (KeyNotFoundException) { return null; }

        static bool Passt(decimal wert, decimal gesucht) => wert == -1 || wert == gesucht;
        static bool PasstText(string wert, string gesucht) => string.IsNullOrWhiteSpace(wert) || string.Equals(wert.Trim(), gesucht?.Trim(), StringComparison.OrdinalIgnoreCase);

        Prozente p = prozente
            .Where(p => p.Pauschal == pauschal && p.Zeitraum.Contains(stichtag) && Passt(p.Mitarbeiter, mitarbeiter) && Passt(p.Produkt, produkt) && Passt(p.Stufe, stufe)
                        && PasstText(p.ProvArt, provisionsart) && PasstText(p.Sparte, Sparte) && PasstText(p.Spartengruppe, Spartengruppe))
            .OrderByDescending(p => (p.Mitarbeiter != -1 ? 32 : 0) + (p.Produkt != -1 ? 16 : 0) + (p.Stufe != -1 ? 8 : 0)
                                    + (string.IsNullOrWhiteSpace(p.ProvArt) ? 0 : 4) + (string.IsNullOrWhiteSpace(p.Sparte) ? 0 : 2) + (string.IsNullOrWhiteSpace(p.Spartengruppe) ? 0 : 1))
            .FirstOrDefault();

        if (p == null)
            return null;
        bool bp = string.Equals(provisionsart?.Trim(), Provisionsarten.BP, StringComparison.OrdinalIgnoreCase);
        return new Prozentesuchergebnis(bp ? p.BPProzent : p.Prozent, p.Stornoreserve, string.IsNullOrWhiteSpace(p.Formel) ? null : p.Formel);
    }

    /// <summary>
    /// Direktvertrag des Mitarbeiters bei der Gesellschaft für die Spartengruppe, gültig am Antragsdatum
    /// (SP- oder gewöhnlicher).
    /// </summary>
    public Direktvertrag? GetDv(decimal mitarbeiter) => dm.Direktvertraege[mitarbeiter, Gesellschaft, false, Antragsdatum, null, Spartengruppe];

    /// <summary>
    /// Wie GetDv, aber nur ein SP-Direktvertrag.
    /// </summary>
    public Direktvertrag? GetSpDv(decimal mitarbeiter) => dm.Direktvertraege[mitarbeiter, Gesellschaft, true, Antragsdatum, null, Spartengruppe];

    /// <summary>
    /// Rechnet eine Formel für diesen Vertrag mit seinen Konstanten und der Freigabe aus, auf Cent gerundet.
    /// </summary>
    public decimal Provisionsberechnung(string formel, Freigabe f)
    {
        using DbConnection connection = ConnectionManager.GetConnection();
        return MR2(Convert.ToDecimal(Provisionsformel.Berechne(ID, formel, f, Helper.ErmittleKonstanten(connection, ID, f))));
    }

    /// <summary>
    /// Jahreswert der Ausgangsformel für diesen Vertrag.
    /// </summary>
    public double CalcAusgang(Freigabe f, Provisionsformel formel)
    {
        if (formel == null)
            throw AbrechnungsException.Fachlich($"Für Vertrag {ID} gibt es zur Provisionsart {f.Provisionsart} keine gültige Provisionsformel!");
        using DbConnection connection = ConnectionManager.GetConnection();
        return formel.CalcVorbereitet(ID, formel.Ausgang, f, Helper.ErmittleKonstanten(connection, ID, f));
    }

    /// <summary>
    /// Kaufmännisch auf zwei Stellen gerundet.
    /// </summary>
    public static decimal MR2(decimal wert) => Math.Round(wert, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Prüft je Vertrag, was einer Freigabe der Provisionsart entgegensteht: fehlende Formel, fehlende
    /// Mitarbeiterstufe in der Struktur von AV1 und AV2, offene Antragsservices, überfällige
    /// Serviceaufträge, eine noch nicht abgerechnete Freigabe der Provisionsart und bei SP ein
    /// fehlendes unterschriebenes Gesprächsprotokoll des Kunden (außer bei Kunden, die dafür ignoriert
    /// werden). Jeder Vertrag bekommt einen Eintrag, auch ohne Probleme.
    /// </summary>
    public static ProvInfosAll CheckProvAll(string provisionsart, decimal[] vertragsIDs)
    {
        var ergebnis = new ProvInfosAll();
        foreach (decimal id in vertragsIDs)
            ergebnis.VertragsProbleme[id] = new ProvInfosAll.Probleme();
        if (vertragsIDs.Length == 0)
            return ergebnis;

        var dm = new DataManager(vertragsIDs);
        HashSet<decimal> ueberfaellig = new ServiceauftragCheck(vertragsIDs).Ueberfaellige();
        using DbConnection connection = ConnectionManager.GetConnection();
        var ignoriert = new KundenIgnorierKlasse(connection);
        var offeneFreigaben = new VertragsIndex();
        offeneFreigaben.Load(connection);
        var protokolle = AuftragsGespraechsprotokolle.Lade(connection, dm.Vertraege.Values.Select(v => v.Kunde));

        foreach (decimal id in vertragsIDs)
        {
            List<ProvInfosAll.Meldung> meldungen = ergebnis.VertragsProbleme[id].Meldungen;
            void Melde(string text) => meldungen.Add(new ProvInfosAll.Meldung(text));

            if (!dm.Vertraege.TryGetValue(id, out Vertrag v))
            {
                Melde("Der Vertrag existiert nicht!");
                continue;
            }
            var f = new Freigabe { VertragsID = id, Provisionsart = provisionsart, Abrechnungsmandant = v.Mandant };
            f.SetzeVergleichsdatum(v.Antragsdatum, null);

            if (dm.Formeln[v.Mandant, v.Produkt, provisionsart, f.Vergleichsdatum] == null)
                Melde($"Keine gültige Provisionsformel für {provisionsart} gefunden!");
            foreach (decimal av in new[] { v.AV1, v.AV2 }.Where(av => av != 0))
                foreach (MitarbeiterStrukt ebene in dm.Strukturkette(av, v.Mandant, f.Vergleichsdatum).Where(e => dm.Stufen[v.Mandant, e.Vorgesetzter, f.Vergleichsdatum] == null))
                    Melde("Keine gültige Mitarbeiterstufe für " + ebene.Name + " gefunden!");
            if (dm.Antragsservices[id])
                Melde("Es gibt einen offenen Antragsservice.");
            if (ueberfaellig.Contains(id))
                Melde($"Ein Serviceauftrag ist seit mindestens {ServiceauftragCheck.MAX_SA_ALTER} Tagen überfällig.");
            if (offeneFreigaben[id, provisionsart])
                Melde($"Es gibt bereits eine nicht abgerechnete Freigabe der Provisionsart {provisionsart}.");
            if (f.IsSP && !ignoriert.IsIgnore(v.Kunde) && protokolle[v.Kunde] != GPStatus.Signiert)
                Melde(protokolle[v.Kunde] switch
                {
                    GPStatus.Offen => "Der Kunde hat kein Gesprächsprotokoll der letzten 24 Monate.",
                    GPStatus.KeinDokument => "Zum Gesprächsprotokoll des Kunden gibt es kein Dokument.",
                    _ => "Das Gesprächsprotokoll des Kunden ist nicht unterschrieben."
                });
        }
        return ergebnis;
    }
}
