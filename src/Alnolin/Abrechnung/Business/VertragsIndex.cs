using BJ.DB;
using System.Data;
using System.Data.Common;

namespace Alnolin.Abrechnung.Business;

/// <summary>
/// Index aller unabgerechneten Provisionseingänge.
/// 
/// Zusätzlich:
/// - Provisionsart wird auf byte gemappt (Speicher spart)
/// - Vergleich in memory statt Datenbankabfrage
/// - genutzte Struktur (BinarySearch) garantiert log2(n) Zugriffszeit
/// </summary>
public sealed class VertragsIndex
{
	/// <summary>
	/// Sorted by Id, then by ProvArtId, using Reihenfolge. It is only valid after Load has run.
	/// </summary>
	private Entry[] ById;

	private readonly Dictionary<string, byte> _map =
		new(StringComparer.OrdinalIgnoreCase);

	public void Load(DbConnection Connection)
	{
		// The capacity is a preallocation for large result sets. The list still grows beyond it if
		// needed.
		List<Entry> raw = new(1_000_000);

		string Query = "SELECT Vertraege, Art FROM Provisionseingang WITH (NOLOCK) WHERE Abrechdatum IS NULL";
		DataTable Eingaenge = Connection.Fill(Query);

		_map.Clear();
		foreach (DataRow r in Eingaenge.Rows)
		{
			decimal id = (decimal)r["Vertraege"];
			string provArt = r["Art"].ToString();

			// Codes are handed out in the order each Art first appears, so the same Art can get a
			// different code after a reload. The map ignores case, so spellings that differ only
			// in case share one code.
			if (!_map.TryGetValue(provArt, out byte code))
				_map[provArt] = code = (byte)_map.Count;

			//Unterschiede in der Groß-/Kleinschreibung wirken wie eine einzige ProvArt.

			raw.Add(new Entry { Id = id, ProvArtId = code });
		}

		ById = raw.ToArray();
		// The lookup's BinarySearch must use this same comparer, or the search result is
		// meaningless.
		Array.Sort(ById, Reihenfolge);
	}

	private static readonly IComparer<Entry> Reihenfolge = Comparer<Entry>.Create(
		(a, b) =>
		{
			int c = a.Id.CompareTo(b.Id);
			return c != 0 ? c : a.ProvArtId.CompareTo(b.ProvArtId);
		});

	/// <summary>
	/// Returns true only if a row with exactly this Id and Art code exists.
	/// </summary>
	public bool this[decimal id, string ProvArt]
	{
		get
		{
			// unbekannte Provisionsart bedeutet, dass es dafür keinen unabgerechneten
			// Provisionseingang gibt.
			if (!_map.TryGetValue(ProvArt, out byte code)) return false;

			Entry key = new() { Id = id, ProvArtId = code };

			// BinarySearch returns a non-negative index only on an exact match. Duplicate entries
			// do not matter here.
			return Array.BinarySearch(ById, key, Reihenfolge) >= 0;
		}
	}

	private struct Entry
	{
		public decimal Id;
		public byte ProvArtId;
	}
}
