/*
 * Only maps the Aviva headers, including Beginn, to internal names; all other steps stay with
 * ProvImporto since nothing is overridden.
 */
using System.Text;

namespace CaldeNex;

// Datenquelle: Excel, .XLSX --> CSV
public class Aviva : ProvImporto
{
	public Aviva(string Importdatei) : base(Importdatei, "Aviva Import Prov-Daten", Encoding.GetEncoding(1252))
	{
		FelderMapping = new()
		{
			{ "Änderung", "Faelligkeit" },
			{ "VS-Nr.", "PoliceNr" },
			{ "Art", "PROVART" },
			{ "Courtage", "Netto" },
			{ "VN", "VN_Name" },
			{ "Beginn", "Beginn" },
		};
	}
}
