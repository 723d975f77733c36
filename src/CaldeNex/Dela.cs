/*
 * Adds a Netto column to the DELA file, fills it per row from Lastschrift or Gutschrift, and
 * totals Netto per policy and due date.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex;

// Datenquelle: Excel, CSV
public class Dela : ProvImporto
{
	public Dela(string Importdatei) : base(Importdatei, "DELA Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "Beginn", "Faelligkeit" },   // Ist eigentlich "Erhalten von"
			{ "Vertragsnummer", "PoliceNr" },
			{ "Art", "PROVART" },
			{ "VN Nachname, VN Vorname", "VN_Name" },
		};
	}

	protected override void PrepareInput()
	{
		base.PrepareInput();
		// The column is added after the base step so that Normalize has a Netto field to write
		// into.
		AddColumns(source: Source, encoding: Encoding, h: ["Netto"]);	// Spalte Netto hinzufügen
	}

	protected override void Normalize(DataTable dt)
	{
		base.Normalize(dt);

		for (int i = 0; i < dt.Rows.Count; i++)
		{
			// A nonzero Lastschrift wins with its own sign, else Gutschrift is taken; e.g.
			// Lastschrift 0 and Gutschrift 12,50 give 12,50, while Lastschrift -8 gives -8.
			dt.Rows[i]["Netto"] = ((dt.Rows[i]["Lastschrift"] != DBNull.Value) &&  // Lastschrift ist nie null, nur die Tabellezelle kann leere Werte haben
								  (Math.Abs(Convert.ToDecimal(dt.Rows[i]["Lastschrift"])) > 0)) ?
								  dt.Rows[i]["Lastschrift"] : dt.Rows[i]["Gutschrift"];
		}
	}

	protected override IEnumerable<MyGroupedData> GetGroupedData()
	{
		return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], Faelligkeit = r["Faelligkeit"] })
				.Select(g =>
					new MyGroupedData()
					{
						Rows = [.. g],
						Netto = g.Sum(z => z.Get<decimal>("Netto"))
					}
				);
	}

}
