/*
 * Checks that account definitions survive a Store and Load round trip through a temporary file,
 * and that their Soll and Haben templates fill in correctly. Templates are built with V and read
 * back through the indexer and the per-kind account properties. They are then expanded from a
 * dictionary of placeholder values.
 */
using Alnolin.Abrechnung.Buchungen;
using static Alnolin.Abrechnung.Buchungen.Kontovorlage.Arten;

namespace Tests;

public class BuchungenTests
{
    /// <summary>
    /// Builds a template with only Art and Vorlage set.
    /// </summary>
    static Kontovorlage V(Kontovorlage.Arten art, string vorlage) => new() { Art = art, Vorlage = vorlage };

    [Fact]
    public void KontenKommenMitIhrenVorlagenAusDerDateiZurueck()
    {
        string datei = Path.GetTempFileName();
        try
        {
            HICProvKonto.Store(datei, [new HICProvKonto { Kategorie = HICKategorien.Kredit, Kleinunternehmer = true, USt = true,
                Soll = [V(Brutto, "4{MA#5}"), V(Netto, "4100")], Haben = [V(Brutto, "1600"), V(Netto, "17{MA}")] }]);
            HICProvKonto prov = Assert.Single(HICProvKonto.Load(datei));
            var p = new Dictionary<string, string> { ["MA"] = "42" };
            Assert.Equal((HICKategorien.Kredit, true, true), (prov.Kategorie, prov.Kleinunternehmer, prov.USt));
            // Der Indexer liest ohne Angabe Haben, mit false Soll; eine fehlende Art gibt null.
            Assert.Equal(("17{MA}", "4100", null), (prov[Netto].Vorlage, prov[Netto, false].Vorlage, prov[Stornoreserve]));
            // With MA = 42, "4{MA#5}" pads the value with zeros to five digits, so 4 followed by
            // 00042 gives 400042. "1600" has no placeholder and stays as written.
            Assert.Equal(("400042", "1600"), (prov.BruttoKonto.Expand(p).Soll, prov.BruttoKonto.Expand(p).Haben));
            Assert.Equal(("4100", "1742"), (prov.NettoKonto.Expand(p).Soll, prov.NettoKonto.Expand(p).Haben));
            // Neither side has a Stornoreserve template, so both sides come back null before any
            // expansion.
            Assert.Equal((null, null), (prov.StoResKonto.Soll, prov.StoResKonto.Haben));

            // Reuses the same file, and Assert.Single below expects Load to return only the
            // account stored last.
            HICGEKonto.Store(datei, [new HICGEKonto { Kategorie = HICKategorien.Immobilie, Soll = [V(Stornoreserve, "8{K}"), V(Netto, "7{K}")], Haben = [V(Stornoreserve, "9")] }]);
            HICGEKonto ge = Assert.Single(HICGEKonto.Load(datei));
            var k = new Dictionary<string, string> { ["K"] = "1" };
            // USt is left unset, so ToString is expected to end in "ohne USt". "8{K}" with K = 1
            // gives 81.
            Assert.Equal(("Immobilie ohne USt", "81", "9"), (ge.ToString(), ge.StoResKonto.Expand(k).Soll, ge[Stornoreserve].Vorlage));
            // Eine Seite ohne Vorlage der Art bleibt beim Einsetzen null.
            Assert.Equal(("71", null), (ge.NettoKonten(k).Soll, ge.NettoKonten(k).Haben));
        }
        finally { File.Delete(datei); }
    }

    /// <summary>
    /// A width shorter than the value (#2 on 123) does not cut it. An unknown key, or a width that
    /// is not a number, leaves the placeholder text as it is. A placeholder that appears twice is
    /// filled at each place.
    /// </summary>
    [Theory]
    [InlineData("{Konto#6}-{Name}/{Name}", "000123-Anna/Anna")]
    [InlineData("{Konto#2}", "123")]
    [InlineData("{Fehlt}{Name#x}{Name}", "{Fehlt}{Name#x}Anna")]
    public void ExpandFuelltJedenPlatzhalterMitSeinemWert(string vorlage, string erwartet)
        => Assert.Equal(erwartet, V(Brutto, vorlage).Expand(new Dictionary<string, string> { ["Konto"] = "123", ["Name"] = "Anna" }));
}
