namespace Alnolin.Abrechnung.Business;

/// <summary>
/// Verteilt den Betrag eines Teams (Team 1: AV1, Team 2: AV2) die Mitarbeiterstruktur hinauf; jede
/// Ebene rechnet eine FdlAbrechnung, die ihren Anteil über Verbraucht an die nächste weitergibt.
/// </summary>
public class TeamAbrechnung : VertragsTeilAbrechnung
{
    /// <summary>
    /// Die Ebenen von unten nach oben; der Empfänger einer Ebene ist ihr Vorgesetzter.
    /// </summary>
    public List<MitarbeiterStrukt> Vorgesetzte { get; private set; } = new();
    public List<Ausgangsbuchung> Ergebnis { get; private set; } = new();
    /// <summary>
    /// Der Vermittler des Teams; nur seine Ebene bucht mit Eigenprovision.
    /// </summary>
    public decimal Eigenprovisionsmitarbeiter { get; private set; }
    public decimal Verteilungsbetrag { get; private set; }
    /// <summary>
    /// Brutto, das die Ebenen bisher erhalten haben.
    /// </summary>
    public decimal Verbraucht { get; set; }
    /// <summary>
    /// Der Vertrag wurde unter der Vermittlernummer eines Direktvertrags des AV1 eingereicht.
    /// </summary>
    public bool UnterDVdesAV1eingereicht { get; private set; }

    public TeamAbrechnung(NormalAbrechnung a) : base(a) { }

    /// <summary>
    /// Legt Vermittler, Betrag und Struktur des Teams am Vergleichsdatum fest; ohne Struktur ist die
    /// Verteilung unmöglich.
    /// </summary>
    public void Setup(int TeamNr)
    {
        Eigenprovisionsmitarbeiter = TeamNr == 1 ? v.AV1 : v.AV2;
        Verteilungsbetrag = TeamNr == 1 ? f.Team1Betrag : f.Team2Betrag;
        Vorgesetzte = v.dm.Strukturkette(Eigenprovisionsmitarbeiter, v.Mandant, f.Vergleichsdatum);
        if (Vorgesetzte.Count == 0)
            throw AbrechnungsException.Fachlich($"Für den AV{TeamNr} (ID {Eigenprovisionsmitarbeiter}) von Team {TeamNr} gibt es keine Mitarbeiterstruktur!");
        UnterDVdesAV1eingereicht = !string.IsNullOrEmpty(v.Vermittlernummer)
            && v.dm.Direktvertraege[v.AV1, v.Gesellschaft, f.IsSP, f.Vergleichsdatum, v.Vermittlernummer, v.Spartengruppe] != null;
        Melden($"Team {TeamNr}: {Verteilungsbetrag} Euro werden über {Vorgesetzte.Count} Ebene(n) ab {Vorgesetzte[0].Name} verteilt.");
    }

    public FdlAbrechnung GetEineNeueLeereFdlAbrechnung(int TeamNr) => new FdlAbrechnung(this, TeamNr);

    /// <summary>
    /// Bucht Brutto und Netto der Ebene an ihren Empfänger; Quelle ist der Vermittler des Teams. Eine
    /// Zuführer-Ebene bucht als Z, außer sie wurde wegen Ausscheidens aufs Hauptkonto umgelenkt.
    /// </summary>
    public void Buche(FdlAbrechnung fdl, int TeamNr)
    {
        Beteiligungsarten art = IstZufuehrer(fdl) && fdl.Beteiligungsart != Beteiligungsarten.A ? Beteiligungsarten.Z : fdl.Beteiligungsart;
        Ergebnis.Add(new Ausgangsbuchung(v, f, g.Geldeingangsmandant, fdl.AktuellerMitarbeiter, fdl.Brutto, fdl.Netto, art, Eigenprovisionsmitarbeiter,
            TeamNr == 1 ? Provisionsrollen.AV1 : Provisionsrollen.AV2, fdl.DirektProvision == 0m ? null : fdl.DirektProvision, Abrechnung.Username));
    }

    /// <summary>
    /// Ein Zuführer zählt nur als Vorgesetzter, wenn der Mandant es so eingestellt hat; sonst mindert sein
    /// Brutto nicht den Anteil der Ebenen darüber.
    /// </summary>
    public void CheckZufuehrer(FdlAbrechnung fdl)
    {
        if (!IstZufuehrer(fdl) || v.dm.ManEinstellungen.ZufuehrerVorgesetzt.GetValueOrDefault(v.Mandant))
            return;
        Verbraucht -= fdl.Brutto;
        Melden($"{fdl.Ebene.Name} ist Zuführer und zählt beim Mandanten nicht als Vorgesetzter; sein Anteil mindert nicht den der Ebenen darüber.");
    }

    private static bool IstZufuehrer(FdlAbrechnung fdl) => string.Equals(fdl.Ebene.Status, "Zuführer", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Die Ebenen dürfen zusammen (Brutto und Direktprovision) nicht mehr erhalten als der Betrag des Teams.
    /// </summary>
    public void AssertBankNotGesprengt()
    {
        decimal verteilt = Ergebnis.Sum(a => a.Bruttoprovision + (a.Direktprovision ?? 0m));
        if (Math.Abs(verteilt) > Math.Abs(Verteilungsbetrag))
            throw AbrechnungsException.Fachlich($"Die Bank ist gesprengt: {verteilt} Euro verteilt, aber nur {Verteilungsbetrag} Euro im Team (AB-681).");
    }
}
