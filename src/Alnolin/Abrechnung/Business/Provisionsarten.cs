/*
 * Groups string codes as named compile-time constants, so callers compare against these names
 * instead of repeating the literals.
 */
namespace Alnolin.Abrechnung.Business;

/// <summary>
/// Const values are copied into calling assemblies when those assemblies compile, so changing a
/// code here takes effect there only after they are rebuilt.
/// </summary>
public static class Provisionsarten
{
    public const string BP = "BP";
    public const string DYA = "DYA";
    public const string DYK = "DYK";
    public const string DYN = "DYN";
    public const string EAP = "EAP";
    public const string EIN = "EIN";
    public const string LAP = "LAP";
    public const string LFP = "LFP";
    public const string RAP = "RAP";
    public const string SAK = "SAK";
    public const string SBF = "SBF";
    public const string SGE = "SGE";
    public const string SIB = "SIB";
    public const string SP = "SP";
    public const string STS = "STS";
    public const string SVN = "SVN";
    public const string SWI = "SWI";

}
