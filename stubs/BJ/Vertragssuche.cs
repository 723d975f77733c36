// Stands in for the maker's BJ helper library: Vertragssuche.Vertrag, a hit of the maker's full-text contract search.
namespace Vertragssuche;

/// <summary>Treffer der Volltext-Vertragssuche; gelesen wird nur die ID.</summary>
public class Vertrag
{
    public decimal ID { get; set; }
}
