/*
 * Renames Askuma export columns, drops rows without PoliceNr, passes Netto text through Filter
 * with digits, comma and minus, then totals Netto per policy, PROVART and due date.
 */
using BJ.DB;
using BJ.Sys;
using System.Data;
using System.Text;

namespace CaldeNex
{
	// Datenquelle: Excel, .XLSX --> CSV
	public class Askuma : ProvImporto
	{
		public Askuma(string Importdatei) : base(Importdatei, "Askuma Import Prov-Daten", Encoding.GetEncoding(1252))
		{
			FelderMapping = new()
			{
				{ "Von", "Faelligkeit" },
				{ "Vertrag-Nr", "PoliceNr" },
				{ "Courtageart", "PROVART" },
				{ "Betrag", "Netto" },
				{ "VN", "VN_Name" },
			};
		}

		protected override void Normalize(DataTable dt)
		{
			// Runs after the base step; an empty PoliceNr cell reads as DBNull, whose ToString is
			// empty, so those rows go before the Netto loop.
			base.Normalize(dt);
			// entferne Zeilen ohne Vertragsnummer
			dt.RemoveRows(r => string.IsNullOrEmpty(r["PoliceNr"].ToString()));

			for (int i = 0; i < dt.Rows.Count; i++)
			{
				dt.Rows[i]["Netto"] = dt.Rows[i]["Netto"].ToString().Filter("0123456789,-".ToCharArray(), true);  // bereinige Netto-Betrag
			}
		}

		protected override IEnumerable<MyGroupedData> GetGroupedData()
		{
			// PROVART is part of the key, so two kinds on one policy and date stay two groups.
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
}
