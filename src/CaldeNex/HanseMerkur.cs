/*
 * Prepares the Hanse Merkur CSV with AddSemikolonFirstRow, maps its headers and totals Netto per
 * policy and due date.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex;

// Datenquelle: CSV
public class HanseMerkur : ProvImporto
{
	public HanseMerkur(string Importdatei) : base(Importdatei, "Hanse Merkur Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		// Provision_brutto feeds Netto, so the Netto totals here come from the gross amount
		// column.
		FelderMapping = new()
		{
			{ "Verrechnung_Von", "Faelligkeit" },
			{ "VSNR", "PoliceNr" },
			{ "Prov_Art", "PROVART" },
			{ "Provision_brutto", "Netto" },
			{ "Name_VN", "VN_Name" },
			{ "Vorname_VN", "VN_Vorname" },
		};
	}

	protected override void PrepareInput()
	{
		base.PrepareInput();
		// Runs after the base step, on Source with this importer's Encoding.
		AddSemikolonFirstRow(Source, Encoding);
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
