/*
 * Maps the Mailo AG export's headers and totals Netto per policy, PROVART and due date.
 */
using BJ.DB;
using System.Data;
using System.Text;

namespace CaldeNex;

public class MailoAG : ProvImporto
{
	public MailoAG(string Importdatei) : base(Importdatei, "Mailo AG Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "Fälligkeitsdatum", "Faelligkeit" },
			{ "Versicherungsscheinnummer", "PoliceNr" },
			{ "Provisionsart", "PROVART" },
			{ "Courtage", "Netto" },
			{ "Versicherungsnehmer", "VN_Name" },
		};
	}

	protected override IEnumerable<MyGroupedData> GetGroupedData()
	{
		// PROVART in the key splits a policy and date by kind: kinds A 30 and B -10 give two
		// groups, not one of 20.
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
