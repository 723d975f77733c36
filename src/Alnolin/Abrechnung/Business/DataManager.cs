using System.Data;
using System.Data.Common;
using BJ.Collections;
using BJ.DB;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business;

/// <summary>
/// Die Daten eines Laufs: die ausgewählten Verträge, die Mitarbeiterstruktur und die Manager, die
/// Stammdaten für diese Verträge und ihre Mandanten einmal laden.
/// </summary>
public class DataManager
{
    private readonly Dictionary<decimal, decimal> Umsatzsteuersaetze;

    /// <summary>
    /// Die IDs der ausgewählten Verträge als Liste für "IN (…)"; ohne Verträge NULL, so dass nichts passt.
    /// </summary>
    public string SelectVidsSql { get; }
    public Dictionary<decimal, Vertrag> Vertraege { get; }
    /// <summary>
    /// Je Mitarbeiter eine Ebene für ihn selbst (Vorgesetzter = Mitarbeiter) und je Strukturbeziehung eine
    /// für seinen Vorgesetzten, mit Name und Beschäftigung des Empfängers beim Mandanten der Beziehung.
    /// </summary>
    public List<MitarbeiterStrukt> Struktur { get; }
    public MandantenManager ManEinstellungen { get; }
    public StufenManager Stufen { get; }
    public ErfolgskontenManager Erfolgskonten { get; }
    public AntragsServiceManager Antragsservices { get; }
    public BavManager Bav { get; }
    public DirektvertraegeManager Direktvertraege { get; }
    public PauschalManager Pauschal { get; }
    public ProzenteManager Prozente { get; }
    public FormelManager Formeln { get; }
    public MitarbeiterManager Mitarbeiter { get; }
    public ProvisionsManager Provisionen { get; }

    /// <summary>
    /// Lädt die Verträge und die Stammdaten für ihre Mandanten, deren Holdings und die
    /// Abrechnungsmandanten.
    /// </summary>
    public DataManager(IEnumerable<decimal> vertragsIDs, IEnumerable<decimal>? abrechnungsmandanten = null)
    {
        decimal[] ids = vertragsIDs.Distinct().ToArray();
        SelectVidsSql = ids.Length == 0 ? "NULL" : ids.Concatenate(",");
        Vertraege = Vertrag.Laden(this, ids);

        decimal[] mandanten = Vertraege.Values.SelectMany(v => new[] { v.Mandant, v.HoldingMandant })
                                              .Concat(abrechnungsmandanten ?? []).Distinct().ToArray();
        Struktur = LadeStruktur();
        ManEinstellungen = new MandantenManager(this);
        Stufen = new StufenManager(this, mandanten, []);
        Erfolgskonten = new ErfolgskontenManager(this);
        Antragsservices = new AntragsServiceManager(this);
        Bav = new BavManager(this);
        Direktvertraege = new DirektvertraegeManager(this);
        Pauschal = new PauschalManager(this);
        Prozente = new ProzenteManager(this, mandanten);
        Formeln = new FormelManager(this, mandanten, Vertraege.Values.Select(v => v.Produkt).Distinct());
        Mitarbeiter = new MitarbeiterManager(this, Struktur.Select(s => s.Vorgesetzter).Distinct().ToArray());
        Provisionen = new ProvisionsManager(this);

        using DbConnection connection = ConnectionManager.GetConnection();
        Umsatzsteuersaetze = connection.Fill("SELECT ID, IsNull(Umsatzsteuer, 0) FROM Gesellschaften").AsDictionary<decimal, decimal>(0, 1);
    }

    /// <summary>
    /// Umsatzsteuersatz der Gesellschaft in Prozent; ohne Eintrag 0.
    /// </summary>
    public decimal Umsatzsteuersatz(decimal gesellschaft) => Umsatzsteuersaetze.GetValueOrDefault(gesellschaft);

    private static List<MitarbeiterStrukt> LadeStruktur()
    {
        const string sql = @"SELECT m.ID AS Vorgesetzter, '' AS Status, mm.WeiterAbrechnen, m.Vorname, m.Name, m.ID AS Mitarbeiter, mm.Mandant, mm.Eintritt AS Beginn, mm.Austritt AS Ende, mm.Eintritt, mm.Austritt
FROM Mitarbeiter m LEFT JOIN Mitarbeitermandant mm ON mm.Mitarbeiter = m.ID
UNION ALL
SELECT s.Vorgesetzter, s.Status, mm.WeiterAbrechnen, m.Vorname, m.Name, s.Mitarbeiter, s.Mandant, s.Beginn, s.Ende, mm.Eintritt, mm.Austritt
FROM Mitarbeiterstruktur s JOIN Mitarbeiter m ON m.ID = s.Vorgesetzter LEFT JOIN Mitarbeitermandant mm ON mm.Mitarbeiter = s.Vorgesetzter AND mm.Mandant = s.Mandant";

        using DbConnection connection = ConnectionManager.GetConnection();
        // Without an employment at the client the recipient counts as never employed there.
        return connection.Fill(sql).AsEnumerable().Select(r => new MitarbeiterStrukt(r.fd("Vorgesetzter"), r.Get("Status", "").Trim(), r.Get("WeiterAbrechnen", false),
            (r.Get("Vorname", "") + " " + r.Get("Name", "")).Trim(), r.fd("Mitarbeiter"), r.Get("Mandant", 0m),
            r.Get("Beginn", DateTime.MinValue), r.Get("Ende", DateTime.MaxValue), r.Get("Eintritt", DateTime.MinValue), r.Get("Austritt", DateTime.MinValue))).ToList();
    }

    /// <summary>
    /// Die Ebenen über dem Mitarbeiter am Stichtag, von ihm selbst aufwärts. Bevorzugt wird je Ebene die
    /// beim Mandanten, dann die mit Beschäftigung am Stichtag; die Kette endet oben oder bei einem
    /// Kreis.
    /// </summary>
    public List<MitarbeiterStrukt> Strukturkette(decimal mitarbeiter, decimal mandant, DateTime stichtag)
    {
        MitarbeiterStrukt? Waehle(Func<MitarbeiterStrukt, bool> bedingung) => Struktur.Where(bedingung)
            .OrderByDescending(s => s.Mandant == mandant).ThenByDescending(s => s.MMZeitraum.Contains(stichtag)).FirstOrDefault();

        var kette = new List<MitarbeiterStrukt>();
        MitarbeiterStrukt? ebene = Waehle(s => s.Mitarbeiter == mitarbeiter && s.Vorgesetzter == mitarbeiter);
        while (ebene != null && !kette.Any(e => e.Vorgesetzter == ebene.Vorgesetzter))
        {
            kette.Add(ebene);
            decimal unten = ebene.Vorgesetzter;
            ebene = Waehle(s => s.Mitarbeiter == unten && s.Vorgesetzter != unten && s.StruktZeitraum.Contains(stichtag));
        }
        return kette;
    }
}
