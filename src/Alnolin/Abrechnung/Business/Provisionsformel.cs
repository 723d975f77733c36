using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using BJ.Chronos;

namespace Alnolin.Abrechnung.Business;

/// <summary>
/// Eine Provisionsformel (Zeile der Tabelle Provisionsformel): wie eine Provisionsart eines Produkts
/// bei einem Mandanten berechnet und verteilt wird.
/// </summary>
public class Provisionsformel
{
    /// <summary>
    /// Ein Name in einer Formel: Buchstabe oder Unterstrich, dann Buchstaben, Ziffern, Unterstriche.
    /// </summary>
    private static readonly Regex Name = new(@"\b[\p{L}_][\p{L}\p{N}_]*\b");

    public decimal ID { get; }
    /// <summary>
    /// Prozent der Bruttoprovision, die als Stornoreserve einbehalten werden (Spalte Stornoprozente).
    /// </summary>
    public decimal Stornoprozent { get; }
    /// <summary>
    /// Mandant, bei dem das Geld eingeht (Spalte Geldeingang, sonst der Mandant der Formel).
    /// </summary>
    public decimal Geldeingangsmandant { get; }
    public string Verteilungsart { get; }
    public int Vorlaufzeit { get; }
    public string Eingang { get; }
    public string Ausgang { get; }
    public string ProvisionsArt { get; }
    public decimal Produkt { get; }
    public decimal Mandant { get; }
    /// <summary>
    /// Gültigkeit von beginn bis ende, je ganze Tage.
    /// </summary>
    public Zeitraum Zeitraum { get; }
    /// <summary>
    /// Verhältnis Ausgang/Eingang, null oder 'Faktor veraltet'.
    /// </summary>
    public string Faktor { get; }

    public Provisionsformel(decimal stornoprozente, decimal geldeingang, string verteilungsart, int vorlaufzeit, string eingang, string ausgang,
        string provisionsart, decimal produkt, decimal mandant, decimal id, DateTime beginn, DateTime ende, string faktor)
    {
        Stornoprozent = stornoprozente;
        Geldeingangsmandant = geldeingang;
        Verteilungsart = verteilungsart?.Trim();
        Vorlaufzeit = vorlaufzeit;
        Eingang = eingang;
        Ausgang = ausgang;
        ProvisionsArt = provisionsart?.Trim();
        Produkt = produkt;
        Mandant = mandant;
        ID = id;
        Zeitraum = new Zeitraum(beginn, ende, true);
        Faktor = faktor;
    }

    /// <summary>
    /// Verteilungsart "Normal": der Override geht an den Abrechnungsmandanten, der Eingang in einer Buchung.
    /// </summary>
    public bool IsNormal => string.Equals(Verteilungsart, "Normal", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Verteilungsart "Nur AV" (Leerzeichen egal): die erste Ebene erhält den vollen Betrag, dann endet die Verteilung.
    /// </summary>
    public bool IsNurAV => string.Equals(Verteilungsart?.Replace(" ", ""), "NurAV", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rechnet die Formel für den Vertrag mit den vorbereiteten Vertragskonstanten und den Werten der
    /// Freigabe (F…) aus.
    /// </summary>
    public double CalcVorbereitet(decimal vertragsID, string formel, Freigabe freigabe, Dictionary<string, string> konstanten)
        => Berechne(vertragsID, formel, freigabe, konstanten);

    /// <summary>
    /// Ersetzt jeden Namen einer Konstante (ganzes Wort, Groß-/Kleinschreibung egal) durch ihren Wert:
    /// Zahlen in der aktuellen Kultur invariant, leere Werte als 0, anderes als Text. Das Rechnen
    /// übernimmt DataTable.Compute; Namen ohne Konstante bleiben stehen (Funktionen wie IIF).
    /// </summary>
    internal static double Berechne(decimal vertragsID, string formel, Freigabe freigabe, Dictionary<string, string> konstanten)
    {
        if (string.IsNullOrWhiteSpace(formel))
            throw AbrechnungsException.Fachlich($"Für Vertrag {vertragsID} ist keine Formel angegeben!");

        var werte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var konstante in Helper.ErgaenzeFreigabeKonstanten(konstanten ?? new Dictionary<string, string>(), freigabe))
            werte[konstante.Key] = konstante.Value;

        string ausdruck = Name.Replace(formel, m =>
        {
            if (!werte.TryGetValue(m.Value, out string wert))
                return m.Value;
            if (string.IsNullOrWhiteSpace(wert))
                return "0";
            return decimal.TryParse(wert, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal zahl)
                ? "(" + zahl.ToString(CultureInfo.InvariantCulture) + ")"
                : "'" + wert.Replace("'", "''") + "'";
        });

        try
        {
            return Convert.ToDouble(new DataTable().Compute(ausdruck, null), CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is EvaluateException or SyntaxErrorException or InvalidCastException or FormatException)
        {
            throw AbrechnungsException.Fachlich($"Die Formel \"{formel}\" lässt sich für Vertrag {vertragsID} nicht berechnen: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Die Formel des Produkts für Mandant und Provisionsart, die am Stichtag gilt; null, wenn keine gilt.
    /// </summary>
    public static Provisionsformel Laden(decimal produkt, decimal mandant, string provisionsart, DateTime stichtag)
        => new FormelManager(null, [mandant], [produkt], [provisionsart])[mandant, produkt, provisionsart, stichtag];
}
