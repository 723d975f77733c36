using System.Data;
using System.Data.Common;
using BJ.DB;
using Alnolin.DBSpecial.Helper;
using Microsoft.Data.SqlClient;

namespace Alnolin.Abrechnung.Business;

/// <summary>
/// Der Abrechnungslauf eines Mandanten: rechnet seine offenen Freigaben ab, speichert die Buchungen der
/// gelungenen und setzt ihr Abrechnungsdatum. Progress meldet sich je Vertrag.
/// </summary>
public class Abrechnung : Base
{
    /// <summary>
    /// Eigenschaft des Eingangs → Spalte der Tabelle Eingaenge.
    /// </summary>
    private static readonly Dictionary<string, string> EingangsSpalten = new()
    {
        ["ID"] = "ID", ["FreigabeID"] = "Provisionseingang", ["Abrechnungsdatum"] = "Abrechdatum", ["MandantenID"] = "Mandanten",
        ["GeldeingangsmandantenID"] = "Geldeingang", ["Provisionsart"] = "Art", ["Umsatzsteuer"] = "Umsatzsteuer", ["VertragsID"] = "Vertraege",
        ["Username"] = "Username", ["Betrag"] = "Betrag", ["GesellschaftenID"] = "Gesellschaften"
    };

    /// <summary>
    /// Eigenschaft des Ausgangs → Spalte der Tabelle Ausgaenge.
    /// </summary>
    private static readonly Dictionary<string, string> AusgangsSpalten = new()
    {
        ["ID"] = "ID", ["FreigabeID"] = "Provisionseingang", ["Abrechnungsdatum"] = "Abrechdatum", ["MandantenID"] = "Mandanten",
        ["GeldeingangsmandantenID"] = "Geldeingang", ["Provisionsart"] = "Art", ["Umsatzsteuer"] = "Umsatzsteuer", ["VertragsID"] = "Vertraege",
        ["Username"] = "Username", ["MitarbeiterID"] = "Mitarbeiter", ["Bruttoprovision"] = "Brutto", ["Nettoprovision"] = "Netto",
        ["Stornoreserve"] = "Stornoreserve", ["Einheiten"] = "Einheiten", ["Direktprovision"] = "Direktprovision",
        ["Beteiligungsart"] = "Beteiligungsart", ["Quelle"] = "Quelle", ["Rolle"] = "Rolle"
    };

    public decimal MandantenID { get; }
    public string Username { get; }

    public Abrechnung(decimal MandantenID, string Username = "Abrechnung")
    {
        this.MandantenID = MandantenID;
        this.Username = Username;
    }

    /// <summary>
    /// Umsatzsteuer eines Eingangs: der Satz seiner Gesellschaft auf den Betrag.
    /// </summary>
    public static decimal UmsatzsteuerBerechnen(Eingang eingang, Vertrag v)
        => Vertrag.MR2(eingang.Betrag * v.dm.Umsatzsteuersatz(eingang.GesellschaftenID) / 100m);

    /// <summary>
    /// Umsatzsteuer eines Ausgangs: der Satz der Gesellschaft des Vertrags auf die Bruttoprovision; wer am
    /// Abrechnungstag (sonst heute) Kleinunternehmer ist, bekommt keine.
    /// </summary>
    public static decimal UmsatzsteuerBerechnen(Ausgang ausgang, Vertrag v, Freigabe f)
        => v.dm.Mitarbeiter.IsKleinunternehmer(ausgang.MitarbeiterID, f.Abrechnungsdatum ?? DateTime.Now) ? 0m
            : Vertrag.MR2(ausgang.Bruttoprovision * v.dm.Umsatzsteuersatz(v.Gesellschaft) / 100m);

    /// <summary>
    /// Rechnet alle Freigaben des Mandanten ohne Abrechnungsdatum ab, je Vertrag in ID-Folge. Gespeichert
    /// und als abgerechnet markiert werden nur die gelungenen; gescheiterte bleiben offen und stehen mit
    /// ihrem Fehler im Ergebnis.
    /// </summary>
    public MandantenAbrechnung Abrechnen()
    {
        DateTime abrechnungsdatum = DateTime.Now;
        using DbConnection connection = ConnectionManager.GetConnection();
        using IDisposable sperre = AbrechnungsAusfuehrung.TryEnter(connection) ?? throw AbrechnungsException.Fachlich("Es läuft bereits eine Abrechnung!");
        List<Freigabe> freigaben = Freigabe.Laden(connection, "Mandanten = @Mandant AND Abrechdatum IS NULL", "@Mandant", MandantenID);
        var dm = new DataManager(freigaben.Select(f => f.VertragsID), [MandantenID]);
        var ergebnis = new MandantenAbrechnung();

        var vertraege = freigaben.GroupBy(f => f.VertragsID).ToList();
        for (int i = 0; i < vertraege.Count; i++)
        {
            OnProgress(new ProgressEventArgs { Count = vertraege.Count, Current = i + 1, VID = vertraege[i].Key });
            foreach (Freigabe f in vertraege[i])
                ergebnis.Add(Abrechnen(connection, dm, f, abrechnungsdatum, ergebnis));
        }

        Speichern(connection, ergebnis);
        return ergebnis;
    }

    /// <summary>
    /// Eine Freigabe: Storno, wenn sie eine andere storniert, sonst Verteilung. Was wirft, wird zur
    /// FehlerAbrechnung; Fehler, die der Vertrag festgehalten hat, kommen zur Abrechnung hinzu.
    /// </summary>
    private VertragsAbrechnung Abrechnen(DbConnection connection, DataManager dm, Freigabe f, DateTime abrechnungsdatum, MandantenAbrechnung parent)
    {
        dm.Vertraege.TryGetValue(f.VertragsID, out Vertrag v);
        VertragsAbrechnung a;
        try
        {
            if (v == null)
                throw new VertragNotFoundException($"Den Vertrag {f.VertragsID} der Freigabe {f.ID} gibt es nicht!");
            f.Abrechnungsdatum = abrechnungsdatum;
            f.SetzeVergleichsdatum(v.Antragsdatum, null);
            a = f.StornoID.HasValue ? Storniere(connection, v, f, parent) : Verteile(v, f, parent);
            foreach (var (ausnahme, meldung) in v.GetFehler(f))
                a.AddFehler(ausnahme, meldung);
        }
        catch (Exception ex)
        {
            a = new FehlerAbrechnung(v, f, ex, ex.Message, Username);
        }
        if (!a.IstErfolgreich)
            f.Abrechnungsdatum = null;
        return a;
    }

    /// <summary>
    /// Formel, dann Teams (ergeben Erfolgs- und Direktprovision), Override, Pauschale (braucht die
    /// Erfolgsprovision) und zuletzt der Eingang (braucht Direkt- und Verwaltungsprovision).
    /// </summary>
    private NormalAbrechnung Verteile(Vertrag v, Freigabe f, MandantenAbrechnung parent)
    {
        var a = new NormalAbrechnung(v, f, parent, Username);
        a.provisionsformel = v.dm.Formeln[f.Abrechnungsmandant, v.Produkt, f.Provisionsart, f.Vergleichsdatum]
            ?? throw AbrechnungsException.Fachlich($"Keine gültige Provisionsformel für {f.Provisionsart} (Mandant {f.Abrechnungsmandant}, Produkt {v.Produkt}) am {f.Vergleichsdatum:d} gefunden!");
        a.DoTeams();
        // What the structure did not receive of the team amounts is the administration commission.
        a.Verwaltungsprovision = f.Team1Betrag + f.Team2Betrag - a.Ausgaben.Sum(b => b.Bruttoprovision + (b.Direktprovision ?? 0m));
        a.DoOverride();
        a.DoPauschal();
        a.DoEingang(v.HoldingMandant, v, v.Gesellschaft);
        return a;
    }

    /// <summary>
    /// Kehrt die gespeicherten Buchungen der stornierten Freigabe mit dem Faktor -Stornoprozente/100 um;
    /// sie muss schon abgerechnet sein.
    /// </summary>
    private StornoAbrechnung Storniere(DbConnection connection, Vertrag v, Freigabe f, MandantenAbrechnung parent)
    {
        Freigabe alt = Freigabe.Laden(connection, "ID = @ID", "@ID", f.StornoID.Value).FirstOrDefault()
            ?? throw AbrechnungsException.Fachlich($"Die stornierte Freigabe {f.StornoID} gibt es nicht!");
        if (alt.Abrechnungsdatum == null)
            throw AbrechnungsException.Fachlich($"Die stornierte Freigabe {f.StornoID} ist noch nicht abgerechnet!");

        var s = new StornoAbrechnung(v, f, parent, Username);
        foreach (DataRow r in connection.Fill("SELECT * FROM Eingaenge WHERE Provisionseingang = @ID ORDER BY ID", "@ID", alt.ID).Rows)
            s.AddStorniert(new Eingang(r.fd("ID"), r.fd("Provisionseingang"), r.Get<DateTime?>("Abrechdatum", null), r.fd("Mandanten"), r.fd("Geldeingang"),
                r.fs("Art"), r.fd("Umsatzsteuer"), r.fd("Vertraege"), r.fd("Betrag"), r.fd("Gesellschaften"), r.fs("Username")));
        foreach (DataRow r in connection.Fill("SELECT * FROM Ausgaenge WHERE Provisionseingang = @ID ORDER BY ID", "@ID", alt.ID).Rows)
            s.AddStorniert(new Ausgang(r.fd("ID"), r.fd("Provisionseingang"), r.Get<DateTime?>("Abrechdatum", null), r.fd("Mandanten"), r.fd("Geldeingang"),
                r.fs("Art"), r.fd("Umsatzsteuer"), r.fd("Vertraege"), r.fd("Mitarbeiter"), r.fd("Brutto"), r.fd("Netto"), r.fd("Stornoreserve"),
                r.fd("Einheiten"), (Beteiligungsarten)r.fs("Beteiligungsart")[0], r.Get<decimal?>("Quelle", null),
                r.IsNull("Rolle") ? null : (Provisionsrollen)r.Get<int>("Rolle"), r.fs("Username")));
        s.Melden($"{s.Ergebnis.Count} Buchungen der Freigabe {f.StornoID} werden zu {f.Stornoprozente.GetValueOrDefault()} % storniert.");
        return s;
    }

    /// <summary>
    /// Speichert in einer Transaktion die Buchungen der gelungenen Abrechnungen und setzt das
    /// Abrechnungsdatum ihrer Freigaben.
    /// </summary>
    private static void Speichern(DbConnection connection, MandantenAbrechnung ergebnis)
    {
        List<VertragsAbrechnung> gelungen = ergebnis.Vertraege.Where(a => a.IstErfolgreich).ToList();
        if (gelungen.Count == 0)
            return;

        using DbTransaction transaction = connection.BeginTransaction();
        Schreibe(connection, transaction, "Eingaenge", gelungen.SelectMany(a => a.Eingaenge).ToList(), EingangsSpalten);
        Schreibe(connection, transaction, "Ausgaenge", gelungen.SelectMany(a => a.Ausgaenge).ToList(), AusgangsSpalten);
        foreach (Freigabe f in gelungen.Select(a => a.freigabe))
        {
            using DbCommand command = Befehl(connection, transaction, "UPDATE Provisionseingang SET Abrechdatum = @Datum WHERE ID = @ID", "@Datum", f.Abrechnungsdatum, "@ID", f.ID);
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    /// <summary>
    /// Reserviert in tabellen einen Block IDs, vergibt sie und überträgt die Buchungen; die
    /// Beteiligungsart wird als ihr Buchstabe gespeichert.
    /// </summary>
    private static void Schreibe<T>(DbConnection connection, DbTransaction transaction, string tabelle, List<T> buchungen, Dictionary<string, string> spalten) where T : ProvInfo
    {
        if (buchungen.Count == 0)
            return;

        decimal ersteID = DorbenexHelper.GetNewID(tabelle, connection, transaction, buchungen.Count);
        for (int i = 0; i < buchungen.Count; i++)
            buchungen[i].ID = ersteID + i;

        using DataTable daten = ProvisionsManager.CreateTransport(buchungen);
        if (daten.Columns.Contains("Beteiligungsart"))
        {
            // An enum column holds the underlying int; the letter goes into a text column of that name.
            DataColumn buchstabe = daten.Columns.Add("Beteiligungsart_", typeof(string));
            foreach (DataRow r in daten.Rows)
                r[buchstabe] = ((char)Convert.ToInt32(r["Beteiligungsart"])).ToString();
            daten.Columns.Remove("Beteiligungsart");
            buchstabe.ColumnName = "Beteiligungsart";
        }
        ProvisionsManager.PrepareDezimalwerte(daten, connection, transaction, tabelle, spalten);

        using var bulk = new SqlBulkCopy((SqlConnection)connection, SammelfreigabeSpeicher.BulkOptionen, (SqlTransaction)transaction)
        {
            DestinationTableName = tabelle,
            BulkCopyTimeout = SammelfreigabeSpeicher.UebertragungsTimeout
        };
        foreach (var spalte in spalten)
            bulk.ColumnMappings.Add(spalte.Key, spalte.Value);
        bulk.WriteToServer(daten);
    }

    /// <summary>
    /// Ein Befehl in der Transaktion, Parameter paarweise: Name, Wert (null wird NULL).
    /// </summary>
    internal static DbCommand Befehl(DbConnection connection, DbTransaction? transaction, string sql, params object[] parameter)
    {
        DbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        for (int i = 0; i < parameter.Length; i += 2)
        {
            DbParameter p = command.CreateParameter();
            p.ParameterName = (string)parameter[i];
            p.Value = parameter[i + 1] ?? DBNull.Value;
            command.Parameters.Add(p);
        }
        return command;
    }
}
