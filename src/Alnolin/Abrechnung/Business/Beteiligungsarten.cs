/*
 * Holds two enums: one whose members carry character codes, and one for three roles numbered 0 to
 * 2.
 */
namespace Alnolin.Abrechnung.Business;

public enum Beteiligungsarten
{
    /// <summary>
    /// Each value is the character's code, so casting a stored char such as 'E' yields the matching
    /// member.
    /// </summary>
    E = 'E',
    T = 'T',
    O = 'O',
    Z = 'Z',
    A = 'A',
    P = 'P',
    /// <summary>
    /// These four are aliases that share values with E, T, O and P, so ToString on those values may
    /// return either name.
    /// </summary>
    FdlMitEigenprov = E,
    FdlOhneEigenprov = T,
    Override = O,
    NichtAnBP = P
}

public enum Provisionsrollen
{
    Betreuer = 0,
    AV1 = 1,
    AV2 = 2
}
