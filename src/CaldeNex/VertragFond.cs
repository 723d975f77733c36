/*
 * A fund contract record that adds WKN, ISIN and a commission type to the base contract fields.
 */
using System;
using System.Data;

namespace CaldeNex
{
  /// <summary>
  /// Enthält alle nötigen Informationen zur Vergütungsabrechnung
  /// </summary>
  public class VertragFond: Vertrag
  {
    public string WKN { get; set; }
    public string ISIN { get; set; }

    public string ProvisionsartZurErkennung { get; set; }


    public override void Load(DataRow row) {
      base.Load(row);

      // Direct indexing requires the WKN, ISIN and PROVART columns; DBNull gives null here.
      WKN = (row["WKN"] != DBNull.Value) ? row["WKN"].ToString() : null;
      ISIN = (row["ISIN"] != DBNull.Value) ? row["ISIN"].ToString() : null;
      ProvisionsartZurErkennung = row["PROVART"].ToString();

    }
  }
}
