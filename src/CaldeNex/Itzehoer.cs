/*
 * Calls RemoveRow seven times and RemoveLastRow six times on the file, then maps headers and
 * totals Netto per policy and due date.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex;

public class Itzehoer : ProvImporto
{
	public Itzehoer(string Importdatei) : base(Importdatei, "Itzehoer Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "von", "Faelligkeit" },
			{ "VSNR", "PoliceNr" },
			{ "Prov.(€)", "Netto" },
			{ "VN-Name", "VN_Name" },
		};
	}

	protected override void PrepareInput()
	{
		base.PrepareInput();
		// Both loops use fixed counts, 7 at position 1 and then 6 at the end, independent of the
		// file's content.
		for (int i = 0; i < 7; i++)
			RemoveRow(Source, Encoding, 1);
		for (int i = 0; i < 6; i++)
			RemoveLastRow(Source, Encoding);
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
