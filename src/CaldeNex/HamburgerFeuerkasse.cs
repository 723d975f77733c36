/*
 * Calls RemoveRow three times, adds a fixed header line, then maps those header names and totals
 * Netto per policy and due date.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex;

// Datenquelle: Excel, .XLSX --> CSV
public class HamburgerFeuerkasse : ProvImporto
{
	public HamburgerFeuerkasse(string Importdatei) : base(Importdatei, "Hamburger Feuerkasse Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "Datum der Berechnung", "Faelligkeit" },
			{ "Versicherungsnummer", "PoliceNr" },
			{ "Art", "PROVART" },
			{ "Provisionsbetrag", "Netto" },
			{ "Kundenname", "VN_Name" },
		};
	}

	protected override void PrepareInput()
	{
		base.PrepareInput();
		// Each pass uses position 1, not i, so all three calls target the same position.
		for (int i = 0; i < 3; i++)
		{
			RemoveRow(Source, Encoding, 1);
		}
		// Named fields must line up with their data columns and match the FelderMapping keys; the
		// empty fields cover the unused columns.
		AddDummyHeaderZeile(Source, Encoding, "Versicherungsnummer;Kundenname;;;;;;;;;;;;;;;Art;;Datum der Berechnung;;;;;Provisionsbetrag;;;;;;;;");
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
