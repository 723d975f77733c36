using Microsoft.VisualBasic.FileIO;
using System.Data;
using System.Text;

namespace CaldeNex;

/// <summary>
/// Reads a delimited file into an all-text DataTable whose column names come from the first line.
/// </summary>
internal static class ImportCsv
{
    /// <summary>
    /// Converts a CSV file to a <see cref="DataTable"/>.
    /// </summary>
    /// <param name="fileName">The path to the CSV file to be read.</param>
    /// <param name="delimiter">The character used to separate fields. Defaults to a comma (',') if not specified.</param>
    /// <param name="encoding">Optional: file encoding. If <see langword="null"/>, <see cref="Encoding.UTF8"/> is used.</param>
    /// <returns>A <see cref="DataTable"/> containing the parsed CSV data.</returns>
    public static DataTable ToDataTable(string fileName, string delimiter = ",", Encoding? encoding = null)
    {
        using TextFieldParser parser = new(fileName, encoding ?? Encoding.UTF8)
        {
            HasFieldsEnclosedInQuotes = true,
            TextFieldType = FieldType.Delimited,
            TrimWhiteSpace = true
        };

        parser.SetDelimiters(delimiter);

        var table = new DataTable();
        Dictionary<string, int> headerCounts = [];

        // Spaltennamen an die DataTable geben
        foreach (var header in parser.ReadFields()!.ToList())
        {
            // The first occurrence keeps its name and repeats get a running count, so a second
            // "Art" becomes "Art2" and a third "Art3".
            headerCounts.TryGetValue(header, out var count);
            headerCounts[header] = ++count;
            table.Columns.Add(count == 1 ? header : $"{header}{count}"); // Verhindert doppelte Spaltennamen, KRUDE!
        }

        // Datenzeilen lesen
        while (!parser.EndOfData)
        {
            // Empty fields are stored as null. A line with more fields than headers makes Rows.Add
            // throw, while shorter lines leave the remaining columns empty.
            table.Rows.Add([.. parser.ReadFields()!.Select(value => string.IsNullOrEmpty(value) ? null : value)]);
        }

        return table;
    }
}
