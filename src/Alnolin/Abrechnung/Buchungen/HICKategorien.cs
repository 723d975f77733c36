/*
 * Five category values, numbered 0 to 4 in declaration order because none is set explicitly.
 */
namespace Alnolin.Abrechnung.Buchungen;

public enum HICKategorien
{
    Fonds,
    Kredit,
    Versicherung,
    Immobilie,
    Servicegebuehr
}
