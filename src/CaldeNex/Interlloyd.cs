/*
 * Calls RemoveRow three times on the Interlloyd file, maps its headers and totals Netto per policy
 * and due date.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex;

public class Interlloyd : ProvImporto
{
	public Interlloyd(string Importdatei) : base(Importdatei, "Interlloyd Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "Erh. von", "Faelligkeit" },
			{ "Vertrags-Nr.", "PoliceNr" },
			{ "Courtage", "Netto" },
			{ "Name", "VN_Name" },
			{ "Vorname", "VN_Vorname" },
		};
	}

	protected override void PrepareInput()
	{
		base.PrepareInput();
		// All three calls pass position 1, so each hits the same position in the file as the prior
		// call left it.
		RemoveRow(Source, Encoding, 1);
		RemoveRow(Source, Encoding, 1);
		RemoveRow(Source, Encoding, 1);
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
