/*
 * Maps Domcura CSV headers, including NV_NAME2 to VN_Vorname, and totals Netto per policy and due
 * date, with no input steps of its own.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex;

// Datenquelle: CSV
public class Domcura : ProvImporto
{
	public Domcura(string Importdatei) : base(Importdatei, "Domcura Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "VON", "Faelligkeit" },
			{ "VERTRAG", "PoliceNr" },
			{ "PROVISION", "Netto" },
			{ "VN_NAME1", "VN_Name" },
			{ "NV_NAME2", "VN_Vorname" },
		};
	}


	/// <summary>
	/// Rows with empty key cells group together, since DBNull.Value equals itself; each group's
	/// Netto is the sum over its rows.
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
