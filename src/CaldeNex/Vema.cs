/*
 * Maps VEMA headers, with last and first names in separate columns, and totals Netto per policy,
 * PROVART and due date.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex;

public class Vema : ProvImporto
{
	public Vema(string Importdatei) : base(Importdatei, "VEMA Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "Fälligkeit", "Faelligkeit" },
			{ "Vertragsnummer", "PoliceNr" },
			{ "Provisionsart", "PROVART" },
			{ "Courtage", "Netto" },
			{ "VN Nachname", "VN_Name" },
			{ "VN Vorname", "VN_Vorname" },
		};
	}

	protected override IEnumerable<MyGroupedData> GetGroupedData()
	{
		// Rows equal in all three key values form one group, and the group's Netto is the sum over
		// its rows.
		return dtImport.AsEnumerable().GroupBy(r => new { PoliceNr = r["PoliceNr"], PROVART = r["PROVART"], Faelligkeit = r["Faelligkeit"] })
				.Select(g =>
					new MyGroupedData()
					{
						Rows = [.. g],
						Netto = g.Sum(z => z.Get<decimal>("Netto"))
					}
				);
	}

}
