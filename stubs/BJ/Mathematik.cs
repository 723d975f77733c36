// Stands in for the maker's BJ helper library (BJ.Mathematik: formula parser), written from its callers.
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BJ.Mathematik;

public static class Formelparser
{
    // Variablen: Namen, außer Funktionen (Name vor "(") und den Schlüsselwörtern des Ausdrucks.
    static readonly Regex Bezeichner = new(@"\b(?!(?i:AND|OR|NOT|LIKE|IN|IS|NULL|TRUE|FALSE)\b)[\p{L}_][\p{L}\p{N}_]*\b(?!\s*\()");

    /// <summary>
    /// Faktor Ausgang/Eingang, wenn er nicht von den Variablen der Formeln abhängt (invariant, ohne ','),
    /// sonst null. Beide Formeln werden bei mehreren Variablenbelegungen ausgerechnet.
    /// </summary>
    public static string QFunction(string eingang, string ausgang)
    {
        if (string.IsNullOrWhiteSpace(eingang) || string.IsNullOrWhiteSpace(ausgang))
            return null;

        var variablen = Bezeichner.Matches(eingang + " " + ausgang).Select(m => m.Value).Distinct().ToList();
        double? faktor = null;
        for (int versuch = 0; versuch < 3; versuch++)
        {
            var belegung = variablen.Select((v, i) => (v, Wert: 1.37 + 0.731 * i + 2.917 * versuch + 0.113 * i * versuch))
                                    .ToDictionary(x => x.v, x => x.Wert);
            double ein = Rechne(eingang, belegung), aus = Rechne(ausgang, belegung);
            if (ein == 0)
                return null;
            double q = aus / ein;
            if (faktor is double f && Math.Abs(q - f) > 1e-9 * Math.Max(1, Math.Abs(f)))
                return null;
            faktor ??= q;
        }
        return Math.Round((decimal)faktor.Value, 6).ToString("0.######", CultureInfo.InvariantCulture);
    }

    static double Rechne(string formel, Dictionary<string, double> belegung)
    {
        var ausdruck = Bezeichner.Replace(formel, m => "(" + belegung[m.Value].ToString("R", CultureInfo.InvariantCulture) + ")");
        return Convert.ToDouble(new DataTable().Compute(ausdruck, null), CultureInfo.InvariantCulture);
    }
}
