using System.Runtime.CompilerServices;
using System.Text;
using Alnolin.DBSpecial.Helper;

namespace CaldeNex;

/// <summary>
/// Eine Gruppe von Importzeilen, die zusammen gebucht werden.
/// </summary>
public class MyGroupedData
{
    public List<DataRow> Rows { get; set; }
    public decimal Netto { get; set; }

    /// <summary>
    /// Der erkannte Vertrag, die Alnolin-Provisionsart und die Fälligkeit der Gruppe (nach dem Import gesetzt).
    /// </summary>
    public Vertrag Vertrag { get; set; }
    public string Provisionsart { get; set; }
    public DateTime? Faelligkeit { get; set; }
}

/// <summary>
/// Basis aller Importer von Provisionsabrechnungen der Gesellschaften. Ablauf von Importieren:
/// Kopie der Datei (Source) -> PrepareInput -> CSV lesen -> Spalten nach FelderMapping umbenennen ->
/// Normalize -> NormalizeProv -> Verträge laden und erkennen -> Provisionsart erkennen -> gruppieren.
/// Was nicht gebucht werden kann, landet über Fehler in der Fehlerliste.
/// </summary>
public abstract class ProvImporto
{
    /// <summary>
    /// Die Codepages (1252) der Gesellschaftsdateien werden vor dem ersten Importer bereitgestellt.
    /// </summary>
#pragma warning disable CA2255 // Die Importer rufen Encoding.GetEncoding(1252) schon in den Argumenten des Basiskonstruktors auf.
    [ModuleInitializer]
    internal static void RegistriereCodepages() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#pragma warning restore CA2255

    public string Importdatei { get; }
    public string Username { get; }

    /// <summary>
    /// Spalte der Gesellschaftsdatei -> gemeinsamer Feldname (PoliceNr, PROVART, Faelligkeit, Netto, ...).
    /// </summary>
    protected Dictionary<string, string> FelderMapping { get; set; } = new();

    protected DataTable dtImport;

    /// <summary>
    /// Arbeitskopie der Importdatei; PrepareInput darf sie umschreiben.
    /// </summary>
    protected string Source { get; private set; }

    protected Encoding Encoding { get; }

    public virtual string? BafinNr => null;

    /// <summary>
    /// Fehlerzeilen des letzten Imports, die erste ist GetFehlerHeader().
    /// </summary>
    public List<string> Fehlerliste { get; } = new();

    protected ProvImporto(string Importdatei, string Username, Encoding encoding = null)
    {
        this.Importdatei = Importdatei;
        this.Username = Username;
        Encoding = encoding ?? Encoding.UTF8;
    }

    /// <summary>
    /// Importiert die Datei für den Mandanten: liefert die erkannten Gruppen mit Vertrag, Provisionsart,
    /// Fälligkeit und Summe; alles andere steht danach in Fehlerliste.
    /// </summary>
    public List<MyGroupedData> Importieren(decimal MandantenID, VertraegeManager.VertragsstatusVerhalten vv)
    {
        Fehlerliste.Clear();
        Fehlerliste.Add(GetFehlerHeader());

        Source = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}{Path.GetExtension(Importdatei)}");
        File.Copy(Importdatei, Source);
        try
        {
            PrepareInput();
            dtImport = ImportCsv.ToDataTable(Source, ";", Encoding);
        }
        finally
        {
            File.Delete(Source);
        }

        foreach (var feld in FelderMapping.Where(f => f.Key != f.Value && dtImport.Columns.Contains(f.Key)))
            dtImport.Columns[feld.Key].ColumnName = feld.Value;

        Normalize(dtImport);
        NormalizeProv(dtImport);

        dtImport.Columns.Add("Vertrag", typeof(Vertrag));
        VertraegeManager manager = GetVertraegeManager();
        manager.LoadVertraege(MandantenID, new List<Action<DataTable>>());

        foreach (MyGroupedData gruppe in GetGroupedDataVertrag())
        {
            Vertrag v = CreateVertrag();
            v.Load(gruppe.Rows[0]);
            try
            {
                manager.Erkennen(v, vv);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ProvImportoException)
            {
                gruppe.Rows.ForEach(r => Fehler(ex.Message, r));
                continue;
            }

            if (v.Erkennung > 0)
                gruppe.Rows.ForEach(r => r["Vertrag"] = v);
            else
                gruppe.Rows.ForEach(r => Fehler($"Kein Vertrag zur Police {v.Policenummer} gefunden", r));
        }

        mapping = LadeMapping();
        List<MyGroupedData> ergebnis = new();
        foreach (MyGroupedData gruppe in GetGroupedData())
        {
            DataRow erste = gruppe.Rows[0];
            if (erste["Vertrag"] is not Vertrag v)
                continue;

            string provisionsart = ErkenneProvisionsart(erste);
            if (string.IsNullOrEmpty(provisionsart))
            {
                gruppe.Rows.ForEach(r => Fehler($"Provisionsart {Feld(r, "PROVART")} zur Police {r["PoliceNr"]} unbekannt", r));
                continue;
            }

            gruppe.Vertrag = v;
            gruppe.Provisionsart = provisionsart;
            gruppe.Faelligkeit = erste.ContainsColumns("Faelligkeit") ? erste.Get<DateTime?>("Faelligkeit", null) : null;
            ergebnis.Add(gruppe);
        }

        return ergebnis;
    }

    private Dictionary<string, string> mapping;

    /// <summary>
    /// Die Provisionsarten der Gesellschaft (ProvGesellschaft) und die des Hauses (ProvAlnolin) für diesen Importer.
    /// </summary>
    private Dictionary<string, string> LadeMapping()
    {
        using var connection = ConnectionManager.GetConnection();
        return connection.Fill("SELECT ProvAlnolin, ProvGesellschaft FROM Provisionsartmapping WHERE Importer = @Importer", "@Importer", GetType().Name)
            .AsEnumerable()
            .Select(r => new Mapping(r.Get<string>("ProvAlnolin"), r.Get("ProvGesellschaft", "")))
            .GroupBy(m => m.ProvGesellschaft.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().ProvAlnolin, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Übersetzt die Provisionsart der Gesellschaft (PROVART) in die des Hauses; null, wenn sie nicht zugeordnet ist.
    /// Liefert die Gesellschaft keine Provisionsart, gilt die Zuordnung zur leeren.
    /// </summary>
    public virtual string ErkenneProvisionsart(DataRow r)
    {
        mapping ??= LadeMapping();
        string provart = Convert.ToString(Feld(r, "PROVART")).Trim();
        return mapping.TryGetValue(provart, out string provAlnolin) ? provAlnolin : null;
    }

    public virtual Vertrag CreateVertrag() => new Vertrag();

    public virtual VertraegeManager GetVertraegeManager() => new VertraegeManager();

    protected virtual void PrepareInput() { }

    protected virtual void Normalize(DataTable dt) { }

    protected virtual void NormalizeProv(DataTable dt) { }

    /// <summary>
    /// Gruppiert die Zeilen zu Buchungen: je Police, Provisionsart (soweit geliefert) und Fälligkeit, Netto summiert.
    /// </summary>
    protected virtual IEnumerable<MyGroupedData> GetGroupedData()
    {
        return dtImport.AsEnumerable()
            .GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = Feld(r, "PROVART"), Faelligkeit = r["Faelligkeit"] })
            .Select(g => new MyGroupedData { Rows = g.ToList(), Netto = g.Sum(z => z.Get<decimal>("Netto")) });
    }

    /// <summary>
    /// Gruppen für die Vertragserkennung; ohne eigene Regel dieselben wie für die Buchung.
    /// </summary>
    protected virtual IEnumerable<MyGroupedData> GetGroupedDataVertrag() => GetGroupedData();

    public virtual string GetFehlerHeader() => "Meldung";

    public virtual void Fehler(string Nachricht, DataRow r) => Fehler(Nachricht);

    /// <summary>
    /// Hängt eine fertige Zeile an die Fehlerliste.
    /// </summary>
    protected void Fehler(string zeile) => Fehlerliste.Add(zeile);

    #region Datei- und Tabellenhelfer ==========================
    /// <summary>
    /// Wert der Spalte; null, wenn die Datei sie nicht hat (nicht jede Gesellschaft liefert eine Provisionsart).
    /// </summary>
    private static object Feld(DataRow r, string spalte) => r.Table.Columns.Contains(spalte) ? r[spalte] : null;

    private static void Umschreiben(string source, Encoding encoding, Func<List<string>, IEnumerable<string>> aenderung)
    {
        File.WriteAllLines(source, aenderung(File.ReadAllLines(source, encoding).ToList()), encoding);
    }

    /// <summary>
    /// Hängt leere Spalten mit den Namen h an die Kopfzeile an.
    /// </summary>
    protected static void AddColumns(string source, Encoding encoding, string[] h) =>
        Umschreiben(source, encoding, z => z.Take(1).Select(k => k + ";" + string.Join(";", h)).Concat(z.Skip(1)));

    /// <summary>
    /// Löscht die Zeile mit der Nummer zeile (ab 1).
    /// </summary>
    protected static void RemoveRow(string source, Encoding encoding, int zeile) =>
        Umschreiben(source, encoding, z => z.Where((_, i) => i != zeile - 1));

    protected static void RemoveFirstRow(string source, Encoding encoding) => RemoveRow(source, encoding, 1);

    protected static void RemoveLastRow(string source, Encoding encoding) =>
        Umschreiben(source, encoding, z => z.Take(z.Count - 1));

    protected static void AddSemikolonFirstRow(string source, Encoding encoding) =>
        Umschreiben(source, encoding, z => z.Take(1).Select(k => k + ";").Concat(z.Skip(1)));

    /// <summary>
    /// Stellt eine Ersatz-Kopfzeile an den Anfang der Datei.
    /// </summary>
    protected static void AddDummyHeaderZeile(string source, Encoding encoding, string header) =>
        Umschreiben(source, encoding, z => z.Prepend(header));

    /// <summary>
    /// Entfernt führende und folgende Leerzeichen in der Spalte mit dem Index spalte.
    /// </summary>
    protected static void ReplaceTrim(DataTable dt, int spalte)
    {
        foreach (DataRow r in dt.Rows)
            if (r[spalte] is string wert)
                r[spalte] = wert.Trim();
    }

    /// <summary>
    /// Löscht anzahl Zeilen, vom Ende her wenn vomEnde, sonst vom Anfang.
    /// </summary>
    protected static void RemoveRows(DataTable dt, int anzahl, bool vomEnde)
    {
        for (int i = 0; i < anzahl && dt.Rows.Count > 0; i++)
            dt.Rows.RemoveAt(vomEnde ? dt.Rows.Count - 1 : 0);
    }
    #endregion Datei- und Tabellenhelfer ==========================
}
