/*
 * Adds a Netto column and fills it from Soll, negated, or else from Haben; grouping stays with
 * ProvImporto.
 */
using System.Data;
using System.Text;

namespace CaldeNex;

public class Ideal : ProvImporto
{
	public Ideal(string Importdatei) : base(Importdatei, "Ideal Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "Wertdat", "Faelligkeit" },
			{ "VNR", "PoliceNr" },
			{ "Anlass", "PROVART" },
			{ "Name-VN", "VN_Name" },
			{ "Beginn", "Beginn" },
		};
	}

	protected override void PrepareInput()
	{
		base.PrepareInput();
		AddColumns(source: Source, encoding: Encoding, h: ["Netto"]);	// Spalte Netto hinzufügen
	}

	protected override void Normalize(DataTable dt)
	{
		base.Normalize(dt);

		for (int i = 0; i < dt.Rows.Count; i++)
		{
			// Soll 20 gives Netto -20; an empty or zero Soll takes Haben, and an empty Haben then
			// throws InvalidCastException in Convert.ToDecimal.
			dt.Rows[i]["Netto"] = ((dt.Rows[i]["Soll"] != DBNull.Value) && (Convert.ToDecimal(dt.Rows[i]["Soll"]) > 0)) ? Convert.ToDecimal(dt.Rows[i]["Soll"]) * -1 : Convert.ToDecimal(dt.Rows[i]["Haben"]);
		}
	}
}
