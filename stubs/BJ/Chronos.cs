// Stands in for the maker's BJ helper library (BJ.Chronos: periods), written from its callers.
namespace BJ.Chronos;

/// <summary>Zeitraum mit eingeschlossenem Beginn und Ende.</summary>
public class Zeitraum
{
    private readonly DateTime Beginn;
    private readonly DateTime Ende;
    /// <summary>Nur das Datum zählt: der ganze Endtag gehört dazu, die Uhrzeit ist egal.</summary>
    private readonly bool GanzeTage;

    public Zeitraum(DateTime beginn, DateTime ende) : this(beginn, ende, false) { }

    public Zeitraum(DateTime beginn, DateTime ende, bool ganzeTage)
    {
        Beginn = beginn;
        Ende = ende;
        GanzeTage = ganzeTage;
    }

    public bool Contains(DateTime stichtag)
        => GanzeTage ? Beginn.Date <= stichtag.Date && stichtag.Date <= Ende.Date
                     : Beginn <= stichtag && stichtag <= Ende;
}
