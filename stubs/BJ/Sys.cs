// Stands in for the maker's BJ helper library (BJ.Sys: string helpers), written from its callers.
namespace BJ.Sys;

public static class StringEx
{
    public enum FilterMode { Keep, Remove }

    /// <summary>Behält nur die genannten Zeichen.</summary>
    public static string Filter(this string s, char[] chars) => s.Filter(chars, FilterMode.Keep);

    public static string Filter(this string s, char[] chars, bool keep) => s.Filter(chars, keep ? FilterMode.Keep : FilterMode.Remove);

    public static string Filter(this string s, char[] chars, FilterMode mode)
        => new(s.Where(c => chars.Contains(c) == (mode == FilterMode.Keep)).ToArray());

    public static string Left(this string s, int length) => s.Length <= length ? s : s[..length];

    public static string Right(this string s, int length) => s.Length <= length ? s : s[^length..];

    /// <summary>Füllt auf width auf; left = links auffüllen.</summary>
    public static string Pad(this string s, int width, char padChar, bool left) => left ? s.PadLeft(width, padChar) : s.PadRight(width, padChar);

    public static bool Equali(this string s, string other, StringComparison comparison) => string.Equals(s, other, comparison);
}
