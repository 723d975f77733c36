/*
 * Finds which contract ids have open rework entries whose due date lies at least Frist days back.
 * It does this by injecting the distinct ids into a temporary table and querying against it on the
 * same connection.
 */
using BJ.DB;
using Alnolin.DBSpecial.Helper;
using System.Data;
using System.Data.Common;

namespace Alnolin.Abrechnung.Business;

public sealed class ServiceauftragCheck
{
	public const int MAX_SA_ALTER = 7;

	private readonly List<decimal> _vids;
	public int Frist = MAX_SA_ALTER;

	public ServiceauftragCheck(params decimal[] VIDs)
	{
		// Duplicates are removed so that Ueberfaellig can require exactly one id.
		_vids = VIDs.Distinct().ToList();
	}

	public bool Ueberfaellig()
	{
		// Both zero ids and several distinct ids are rejected here.
		if (_vids.Count != 1)
			throw new InvalidOperationException("Ueberfaellig nur für Einzel-VID.");

		return Ueberfaellige()
				.Contains(_vids[0]);
	}

	public HashSet<decimal> Ueberfaellige()
	{
		if (_vids.Count == 0)
			return new HashSet<decimal>();

		string query =
			@"SELECT
				n.Vertraege
			FROM Nacharbeiten n
			WHERE
				ErledigtDatum IS NULL AND
				DateDiff(d, ErledigTermin, GetDate()) >= @u AND
				n.Vertraege IN (
					SELECT
						VID
					FROM #tmpUeberfaelligeVids
				)";

		using DbConnection DB = ConnectionManager.GetConnection();

		DB.Inject(
			_vids,
			"#tmpUeberfaelligeVids");

		using IDataReader reader = DB.ExecuteReader(
			query,
			"@u", Frist);

		HashSet<decimal> result = new();
		while (reader.Read())
			result.Add(reader.GetDecimal(0));

		return result;
	}
}
