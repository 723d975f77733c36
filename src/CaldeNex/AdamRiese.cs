/*
 * Maps an import file's headers to internal column names and totals Netto per policy and due date.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex;

// Datenquelle: Excel, .XLSX --> CSV
public class AdamRiese : ProvImporto
{
	public AdamRiese(string Importdatei) : base(Importdatei, "Adam Riese Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "Abrechnung von", "Faelligkeit" },
			{ "Versicherungsnummer", "PoliceNr" },
			{ "Courtage n. Zahlweise", "Netto" },
			{ "Name", "VN_Name" },
		};
	}

	/// <summary>
	/// Rows with equal PoliceNr and Faelligkeit form one group; two rows with Netto 10 and -3 yield
	/// Netto 7.
	/// </summary>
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
