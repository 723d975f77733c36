// Stands in for the maker's BJ helper library (BJ.Collections), written from its callers.
using System.Collections;
using System.Globalization;

namespace BJ.Collections;

public static class EnumerableEx
{
    /// <summary>Verkettet mit Trennzeichen; Zahlen invariant (für SQL-IN-Listen).</summary>
    public static string Concatenate<T>(this IEnumerable<T> source, string separator) => source.Concatenate(separator, "", "");

    /// <summary>Wie oben, jedes Element zwischen prefix und suffix, z. B. 'a','b'.</summary>
    public static string Concatenate<T>(this IEnumerable<T> source, string separator, string prefix, string suffix)
        => string.Join(separator, source.Select(e => prefix + Convert.ToString(e, CultureInfo.InvariantCulture) + suffix));

    /// <summary>Verkettet format(element, istLetztes).</summary>
    public static string Concatenate<T>(this IEnumerable<T> source, Func<T, bool, string> format)
    {
        var liste = source.ToList();
        return string.Concat(liste.Select((e, i) => format(e, i == liste.Count - 1)));
    }

    /// <summary>Fügt hinzu oder ersetzt.</summary>
    public static void Overwrite<TKey, TValue>(this IDictionary<TKey, TValue> d, TKey key, TValue value) => d[key] = value;
}

#pragma warning disable CS8981 // the name is the callers'
/// <summary>Kleine Aufzählung aus Einzelwerten, z. B. new ap&lt;decimal&gt;(id).</summary>
public class ap<T> : IEnumerable<T>
{
    readonly T[] elemente;

    public ap(params T[] items) => elemente = items;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)elemente).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
