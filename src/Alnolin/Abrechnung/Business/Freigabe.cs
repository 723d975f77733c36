using System.Data;
using System.Data.Common;
using BJ.DB;
using Alnolin.DBSpecial.Helper;

namespace Alnolin.Abrechnung.Business;

/// <summary>
/// Eine Provisionsfreigabe, d. h. eine Zeile der Tabelle Provisionseingang. Sie bleibt offen, bis
/// die Abrechnung ihr Abrechnungsdatum setzt.
/// </summary>
public class Freigabe
{
    /// <summary>
    /// Null, solange die Freigabe nicht gespeichert ist.
    /// </summary>
    public decimal? ID { get; set; }
    public decimal VertragsID { get; set; }
    /// <summary>
    /// Die Freigabe, die diese storniert; null bei einer gewöhnlichen Freigabe.
    /// </summary>
    public decimal? StornoID { get; set; }
    public string Provisionsart { get; set; }
    public decimal Abrechnungsmandant { get; set; }
    /// <summary>
    /// Stichtag für Stufe, Prozente, Formel und Direktvertrag; er wird nicht gespeichert.
    /// </summary>
    public DateTime Vergleichsdatum { get; set; }
    /// <summary>
    /// DateTime.MinValue steht für "kein Datum" und wird als NULL gespeichert.
    /// </summary>
    public DateTime Freigabedatum { get; set; }
    public DateTime Faelligkeit { get; set; }
    /// <summary>
    /// Null, solange die Freigabe nicht abgerechnet ist.
    /// </summary>
    public DateTime? Abrechnungsdatum { get; set; }
    public decimal SollBetrag { get; set; }
    public decimal IstBetrag { get; set; }
    public decimal Team1Betrag { get; set; }
    public decimal Team2Betrag { get; set; }
    public decimal Override { get; set; }
    public decimal Einheiten { get; set; }
    public decimal? Stornoprozente { get; set; }
    public decimal Abrechnungsnummer { get; set; }
    public decimal? Auftrag { get; set; }
    public string Username { get; set; }

    public bool IsEAP => string.Equals(Provisionsart?.Trim(), Provisionsarten.EAP, StringComparison.OrdinalIgnoreCase);
    public bool IsSP => string.Equals(Provisionsart?.Trim(), Provisionsarten.SP, StringComparison.OrdinalIgnoreCase);

    public Freigabe() { }

    /// <summary>
    /// Liest eine gespeicherte Freigabe; NULL-Daten werden DateTime.MinValue, NULL-Beträge 0.
    /// </summary>
    private Freigabe(DataRow row)
    {
        ID = row.Get<decimal?>("ID", null);
        VertragsID = row.Get<decimal>("Vertraege");
        Provisionsart = row.Get<string>("Art", null)?.Trim();
        StornoID = row.Get<decimal?>("StornierteID", null);
        SollBetrag = row.Get("Sollbetrag", 0m);
        IstBetrag = row.Get("Istbetrag", 0m);
        Team1Betrag = row.Get("Team1", 0m);
        Team2Betrag = row.Get("Team2", 0m);
        Override = row.Get("Override", 0m);
        Faelligkeit = row.Get("Faelligkeit", DateTime.MinValue);
        Freigabedatum = row.Get("Freigabedatum", DateTime.MinValue);
        Abrechnungsdatum = row.Get<DateTime?>("Abrechdatum", null);
        Stornoprozente = row.Get<decimal?>("Stornoprozente", null);
        Username = row.Get<string>("Username", null);
        Abrechnungsnummer = row.Get("Abrechnungsnummer", 0m);
        Abrechnungsmandant = row.Get("Mandanten", 0m);
        Einheiten = row.Get("Einheiten", 0m);
        Auftrag = row.Get<decimal?>("Auftrag", null);
    }

    /// <summary>
    /// Lädt die Freigaben, die die Bedingung erfüllen (Parameter paarweise: Name, Wert), nach ID.
    /// </summary>
    internal static List<Freigabe> Laden(DbConnection connection, string bedingung, params object[] parameter)
        => connection.Fill("SELECT * FROM Provisionseingang WHERE " + bedingung + " ORDER BY ID", parameter)
                     .AsEnumerable().Select(r => new Freigabe(r)).ToList();

    /// <summary>
    /// Das Vergleichsdatum ist der Tag des Antrags. Fehlt das Antragsdatum oder liegt es nach dem
    /// Bezugszeitpunkt (Probelauf, sonst Freigabedatum, sonst jetzt), gilt der Tag des Bezugszeitpunkts.
    /// </summary>
    public void SetzeVergleichsdatum(DateTime antragsdatum, DateTime? probelaufzeitpunkt)
    {
        DateTime bezug = probelaufzeitpunkt ?? (Freigabedatum != DateTime.MinValue ? Freigabedatum : DateTime.Now);
        Vergleichsdatum = (antragsdatum == DateTime.MinValue || antragsdatum > bezug ? bezug : antragsdatum).Date;
    }

    /// <summary>
    /// Fügt die Freigabe in Provisionseingang ein, mit denselben Regeln für NULL und Rundung wie die
    /// Sammelspeicherung. Ohne ID wird zuvor eine reserviert.
    /// </summary>
    public void Speichern(DbConnection connection, string username)
    {
        ID ??= DorbenexHelper.GetNewID("Provisionseingang", connection, null);
        using DataTable daten = SammelfreigabeSpeicher.ErstelleDaten([this], username);
        daten.Rows[0]["ID"] = ID;
        var spalten = daten.Columns.Cast<DataColumn>().ToList();
        using DbCommand command = Abrechnung.Befehl(connection, null,
            "INSERT INTO Provisionseingang (" + string.Join(", ", spalten.Select(s => s.ColumnName)) +
            ") VALUES (" + string.Join(", ", spalten.Select(s => "@" + s.ColumnName)) + ")",
            [.. spalten.SelectMany(s => new[] { "@" + s.ColumnName, daten.Rows[0][s] })]);
        command.ExecuteNonQuery();
        Username = username;
    }
}
