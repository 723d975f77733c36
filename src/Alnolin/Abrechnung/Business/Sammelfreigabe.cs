using System.Data;
using System.Data.Common;
using BJ.DB;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business;

/// <summary>
/// Eine gespeicherte Sammelfreigabe (Zeile der Tabelle Sammelfreigabe): gibt für jeden Vertrag, den
/// ihre Abfrage liefert, Provision der Provisionsart beim ausführenden Mandanten frei. Laden erzeugt
/// die Unterklasse, die zu ihrer Art gehört.
/// </summary>
public abstract class Sammelfreigabe
{
    /// <summary>
    /// Schwere einer Meldung; was CheckProvAll findet, ist ein Fehler.
    /// </summary>
    public enum Status { Fehler }

    /// <summary>
    /// Die Arten der Sammelfreigabe (Spalte Art).
    /// </summary>
    public enum Arten : byte { SP = 1, Kfz = 2, Lfp = 3 }

    /// <summary>
    /// Eine Zeile der Prüfung: ein Problem eines Vertrags mit den Angaben, an denen man ihn erkennt.
    /// </summary>
    public record Meldung(string Antragsnummer, string Text, decimal Wert, string GNr, string PNr, string FDL, Status Status,
                          string Gesellschaft, string Betreuer, decimal Jahresbeitrag, string Sparte);

    /// <summary>
    /// Die zuletzt vergebene Abrechnungsnummer je Mandant in diesem Lauf.
    /// </summary>
    private readonly Dictionary<decimal, decimal> LetzteAbrechnungsnummern = new();

    public int ID { get; }
    public decimal AusfuehrungsMandant { get; }
    public string Titel { get; }
    /// <summary>
    /// SQL, dessen erste Spalte die IDs der freizugebenden Verträge liefert.
    /// </summary>
    public string Abfrage { get; }
    public byte Art { get; }
    protected string Provisionsart { get; }

    /// <summary>
    /// Die Freigaben des letzten Laufs, auch die mit Betrag 0, die nie gespeichert werden.
    /// </summary>
    public List<Freigabe> Freigaben { get; } = new();
    /// <summary>
    /// Die Meldungen der letzten Prüfung.
    /// </summary>
    public List<Meldung> Meldungen { get; } = new();

    protected IEnumerable<decimal> VertragsIDs { get; private set; } = [];
    /// <summary>
    /// Die Formeln des Mandanten für die Provisionsart und die Produkte der Verträge, die zur Zeit des
    /// Laufs gelten.
    /// </summary>
    protected IEnumerable<Provisionsformel> FormelCache { get; private set; } = [];
    /// <summary>
    /// Zeitpunkt des Laufs: Freigabe- und Fälligkeitsdatum, im Probelauf dessen Zeitpunkt.
    /// </summary>
    protected DateTime Jetzt { get; private set; }
    /// <summary>
    /// Gesetzt nur während eines Probelaufs; er ist dann der Bezugszeitpunkt des Vergleichsdatums.
    /// </summary>
    protected DateTime? Probelaufzeitpunkt { get; private set; }
    /// <summary>
    /// Falsch im Probelauf: dann wird nichts gespeichert und keine ID vergeben.
    /// </summary>
    protected bool Persistieren => Probelaufzeitpunkt == null;
    /// <summary>
    /// Jede Freigabe vermerkt die Sammelfreigabe, die sie erzeugt hat.
    /// </summary>
    protected decimal? Auftrag => ID;

    protected Sammelfreigabe(int ID, decimal AusfuehrungsMandant, string Titel, string Abfrage, byte Art, string Provisionsart)
    {
        this.ID = ID;
        this.AusfuehrungsMandant = AusfuehrungsMandant;
        this.Titel = Titel;
        this.Abfrage = Abfrage;
        this.Art = Art;
        this.Provisionsart = Provisionsart?.Trim();
    }

    /// <summary>
    /// Lädt die gespeicherte Sammelfreigabe und erzeugt die Unterklasse ihrer Art.
    /// </summary>
    public static Sammelfreigabe Laden(DbConnection Connection, int ID)
    {
        DataTable daten = Connection.Fill("SELECT ID, Mandanten, Titel, Abfrage, Art, Provisionsart FROM Sammelfreigabe WHERE ID=@ID", ["@ID", ID]);
        if (daten.Rows.Count == 0)
            throw AbrechnungsException.Fachlich($"Die Sammelfreigabe {ID} gibt es nicht!");
        DataRow row = daten.Rows[0];
        decimal mandant = row.Get<decimal>("Mandanten");
        string titel = row.Get("Titel", "");
        string abfrage = row.Get<string>("Abfrage");
        byte art = row.Get<byte>("Art");
        string provisionsart = row.Get<string>("Provisionsart");
        return (Arten)art switch
        {
            Arten.SP => new SPSammelfreigabe(ID, mandant, titel, abfrage, art, provisionsart, Connection),
            Arten.Kfz => new KfzSammelFreigabe(ID, mandant, titel, abfrage, art, provisionsart, Connection),
            Arten.Lfp => new LfpSammelfreigabe(ID, mandant, titel, abfrage, art, provisionsart, Connection),
            _ => throw AbrechnungsException.Fachlich($"Die Sammelfreigabe {ID} hat die unbekannte Art {art}!")
        };
    }

    /// <summary>
    /// Gibt für jeden Vertrag der Abfrage die Provision frei und speichert die Freigaben.
    /// </summary>
    public virtual void AllesFreigeben(DbConnection Connection, string Username) => Process(Connection, Username);

    /// <summary>
    /// Rechnet wie AllesFreigeben, als ob zum Zeitpunkt freigegeben würde, speichert aber nichts und
    /// vergibt keine IDs; das Ergebnis steht in Freigaben.
    /// </summary>
    public void Probelauf(DbConnection Connection, string Username, DateTime Zeitpunkt)
    {
        Probelaufzeitpunkt = Zeitpunkt;
        try
        {
            AllesFreigeben(Connection, Username);
        }
        finally
        {
            Probelaufzeitpunkt = null;
        }
    }

    /// <summary>
    /// Bereitet einen Lauf vor: Zeitpunkt, leere Ergebnisse und die Verträge der Abfrage.
    /// </summary>
    protected virtual void Process(DbConnection Connection, string Username)
    {
        Jetzt = Probelaufzeitpunkt ?? DateTime.Now;
        Freigaben.Clear();
        LetzteAbrechnungsnummern.Clear();
        VertragsIDs = LadeVertragsIDs(Connection);
    }

    /// <summary>
    /// Phase 1 lädt Verträge, Vertragskonstanten und Formeln je einmal für alle Verträge. Phase 2
    /// berechnet die Freigaben der Verträge, deren Formel im FormelCache liegt, aus diesen Daten; die
    /// übrigen gibt GibFrei einzeln frei (mit der Formel zum Vergleichsdatum). Phase 3 speichert die
    /// vorbereiteten Freigaben zusammen in einer Transaktion.
    /// </summary>
    protected void ProcessInPhasen(DbConnection Connection, string Username)
    {
        var dm = new DataManager(VertragsIDs, [AusfuehrungsMandant]);
        Dictionary<decimal, Dictionary<string, string>> konstanten = Helper.LadeAuftragskonstanten(Connection, VertragsIDs);
        FormelCache = dm.Vertraege.Values.Select(v => v.Produkt).Distinct()
                        .Select(produkt => dm.Formeln[AusfuehrungsMandant, produkt, Provisionsart, Jetzt])
                        .Where(formel => formel != null).ToList();

        var vorbereitet = new List<Freigabe>();
        foreach (decimal vertragsID in VertragsIDs)
        {
            Vertrag vertrag = dm.Vertraege.GetValueOrDefault(vertragsID);
            Provisionsformel formel = vertrag == null ? null : FormelCache.FirstOrDefault(pf => pf.Produkt == vertrag.Produkt);
            if (formel == null)
            {
                GibFrei(Connection, Username, vertrag, AusfuehrungsMandant, Provisionsart);
                continue;
            }
            Freigabe freigabe = BerechneVorbereitet(vertrag, AusfuehrungsMandant, Provisionsart, formel, konstanten.GetValueOrDefault(vertragsID),
                                                    NaechsteAbrechnungsnummer(Connection, AusfuehrungsMandant));
            Freigaben.Add(freigabe);
            vorbereitet.Add(freigabe);
        }

        if (Persistieren)
            SammelfreigabeSpeicher.Speichern(Connection, vorbereitet, Username);
        else
            // Like the single path, a trial run marks the releases that would be stored with the user.
            foreach (Freigabe freigabe in vorbereitet.Where(MitBetrag))
                freigabe.Username = Username;
    }

    /// <summary>
    /// Berechnet die Freigabe aus vorab geladener Formel und Konstanten; der Formelwert geht ganz an
    /// Team1.
    /// </summary>
    internal virtual Freigabe BerechneVorbereitet(Vertrag vertrag, decimal mandant, string provisionsart,
        Provisionsformel formel, Dictionary<string, string> konstanten, decimal abrechnungsnummer)
    {
        Freigabe freigabe = NeueFreigabe(vertrag, mandant, provisionsart);
        freigabe.SetzeVergleichsdatum(vertrag.Antragsdatum, Probelaufzeitpunkt);
        Team1(freigabe, Convert.ToDecimal(formel.CalcVorbereitet(vertrag.ID, formel.Ausgang, freigabe, konstanten)));
        freigabe.Abrechnungsnummer = abrechnungsnummer;
        return freigabe;
    }

    /// <summary>
    /// Gibt einen Vertrag einzeln frei: Formel zum Vergleichsdatum, Konstanten des Vertrags, eigene ID;
    /// eine Freigabe mit Betrag wird sofort gespeichert. Liefert den Sollbetrag.
    /// </summary>
    private protected virtual double GibFrei(DbConnection Connection, string Username, Vertrag vertrag, decimal MandantenID, string ProvisionsArt)
    {
        if (vertrag == null)
            throw new VertragNotFoundException("Vertrag muss existieren!");
        Freigabe freigabe = NeueFreigabe(vertrag, MandantenID, ProvisionsArt);
        freigabe.SetzeVergleichsdatum(vertrag.Antragsdatum, Probelaufzeitpunkt);
        Provisionsformel formel = Provisionsformel.Laden(vertrag.Produkt, MandantenID, ProvisionsArt, freigabe.Vergleichsdatum);
        Team1(freigabe, Convert.ToDecimal(vertrag.CalcAusgang(freigabe, formel)));
        freigabe.Abrechnungsnummer = NaechsteAbrechnungsnummer(Connection, MandantenID);
        if (MitBetrag(freigabe))
        {
            if (Persistieren)
            {
                freigabe.ID = DorbenexHelper.GetNewID("Provisionseingang", Connection, null);
                freigabe.Speichern(Connection, Username);
            }
            else
                freigabe.Username = Username;
        }
        Freigaben.Add(freigabe);
        return Convert.ToDouble(freigabe.SollBetrag);
    }

    /// <summary>
    /// Nur Freigaben mit einem Teambetrag werden gespeichert.
    /// </summary>
    private static bool MitBetrag(Freigabe f) => f.Team1Betrag != 0M || f.Team2Betrag != 0M;

    private static void Team1(Freigabe freigabe, decimal betrag)
    {
        freigabe.SollBetrag = betrag;
        freigabe.IstBetrag = betrag;
        freigabe.Team1Betrag = betrag;
    }

    /// <summary>
    /// Eine ungespeicherte Freigabe des Vertrags zum Zeitpunkt des Laufs, für diese Sammelfreigabe.
    /// </summary>
    protected Freigabe NeueFreigabe(Vertrag vertrag, decimal mandant, string provisionsart) => new Freigabe
    {
        Provisionsart = provisionsart,
        Vergleichsdatum = Jetzt,
        Abrechnungsmandant = mandant,
        Freigabedatum = Jetzt,
        Faelligkeit = Jetzt,
        VertragsID = vertrag.ID,
        Auftrag = Auftrag
    };

    /// <summary>
    /// Die nächste Abrechnungsnummer des Mandanten: nach der höchsten gespeicherten, und in einem Lauf
    /// nach der zuletzt vergebenen, auch wenn deren Freigabe (noch) nicht gespeichert ist.
    /// </summary>
    protected decimal NaechsteAbrechnungsnummer(DbConnection connection, decimal mandantenID)
    {
        if (!LetzteAbrechnungsnummern.TryGetValue(mandantenID, out decimal letzte))
            letzte = connection.Fill("SELECT ISNULL(MAX(Abrechnungsnummer), 0) AS Nummer FROM Provisionseingang WHERE Mandanten=@Mandant",
                                     ["@Mandant", mandantenID]).Rows[0].Get<decimal>("Nummer");
        return LetzteAbrechnungsnummern[mandantenID] = letzte + 1;
    }

    /// <summary>
    /// Prüft die Verträge der Abfrage und meldet je Vertrag, was CheckProvAll für die Provisionsart findet.
    /// </summary>
    public virtual void Check(DbConnection Connection)
    {
        VertragsIDs = LadeVertragsIDs(Connection);
        Meldungen.Clear();
        DataTable daten = GetFreigaben(Connection, VertragsIDs);
        Vertrag.ProvInfosAll ergebnis = Vertrag.CheckProvAll(Provisionsart, VertragsIDs.ToArray());
        foreach (DataRow row in daten.Rows)
            ergebnis.VertragsProbleme[row.Get<decimal>("VID")].Meldungen.ForEach(m => AddMeldung(Meldungen, row.Get<string>("ANr"), m.Text, 0,
                row.Get<string>("GNr"), row.Get("PNr", "(unbekannt)"), row.Get<string>("FDL"), Status.Fehler, row.Get<string>("Gesell"),
                row.Get<string>("Betreuer"), row.Get<decimal>("Jahresbeitrag"), row.Get<string>("Sparte")));
    }

    /// <summary>
    /// Übersicht der Verträge: VID, Antrags- und Policennummer (PNr NULL, wenn unbekannt), Vermittler
    /// (FDL), Gesellschaft mit Nummer, Kundenbetreuer, Sparte und Jahresbeitrag; Texte sonst nie NULL.
    /// </summary>
    protected DataTable GetFreigaben(DbConnection connection, IEnumerable<decimal> vertragsIDs)
    {
        connection.Inject(vertragsIDs.Distinct(), "#SammelfreigabeVids");
        try
        {
            return connection.Fill(@"SELECT v.ID AS VID, ISNULL(v.Antragsnummer, '') AS ANr, v.Policenummer AS PNr,
  LTRIM(ISNULL(av1.Vorname, '') + ' ' + ISNULL(av1.Name, '')) AS FDL, ISNULL(g.Name, '') AS Gesell, ISNULL(g.Nummer, '') AS GNr,
  LTRIM(ISNULL(kb.Vorname, '') + ' ' + ISNULL(kb.Name, '')) AS Betreuer, ISNULL(p.Sparte, '') AS Sparte, k.Jahresbeitrag
FROM Vertraege v
LEFT JOIN Mitarbeiter av1 ON av1.ID = v.Mitarbeiter
LEFT JOIN Gesellschaften g ON g.ID = v.Gesellschaften
LEFT JOIN Kunden ku ON ku.ID = v.Kunden
LEFT JOIN Mitarbeiter kb ON kb.ID = ku.Mitarbeiter
LEFT JOIN Produkte p ON p.ID = v.Produkte
LEFT JOIN VertragsKonstanten k ON k.VertragsID = v.ID
WHERE v.ID IN (SELECT VID FROM #SammelfreigabeVids)");
        }
        finally
        {
            connection.ExecuteNonQuery("DROP TABLE #SammelfreigabeVids");
        }
    }

    protected static void AddMeldung(List<Meldung> meldungen, string antragsnummer, string text, decimal wert, string gNr, string pNr, string fdl,
        Status status, string gesellschaft, string betreuer, decimal jahresbeitrag, string sparte)
        => meldungen.Add(new Meldung(antragsnummer, text, wert, gNr, pNr, fdl, status, gesellschaft, betreuer, jahresbeitrag, sparte));

    private List<decimal> LadeVertragsIDs(DbConnection Connection) => Connection.ExecuteList<decimal>(Abfrage).Distinct().ToList();
}
