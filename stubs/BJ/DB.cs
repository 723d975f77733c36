// Stands in for the maker's BJ helper library (BJ.DB: data extensions), written from its callers.
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace BJ.DB;

public static class DataRowEx
{
    public static T Get<T>(this DataRow row, string column) => Konverter.Wandle(row[column], default(T));

    public static T Get<T>(this DataRow row, string column, T defaultValue) => Konverter.Wandle(row[column], defaultValue);

    public static decimal fd(this DataRow row, string column) => row.Get<decimal>(column);

    public static string fs(this DataRow row, string column) => row[column] is DBNull ? null : Convert.ToString(row[column], CultureInfo.CurrentCulture);

    public static DateTime ft(this DataRow row, string column) => row.Get<DateTime>(column);

    public static bool ContainsColumns(this DataRow row, params string[] columns) => columns.All(row.Table.Columns.Contains);

    /// <summary>Die ganze Zeile als Wörterbuch Spaltenname → Wert (Groß-/Kleinschreibung egal).</summary>
    public static Dictionary<string, T> Ceiling<T>(this DataRow row)
    {
        var ergebnis = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (DataColumn spalte in row.Table.Columns)
            ergebnis[spalte.ColumnName] = Konverter.Wandle(row[spalte], default(T));
        return ergebnis;
    }
}

public static class DataTableEx
{
    public static void RemoveRows(this DataTable table, Func<DataRow, bool> predicate)
    {
        foreach (var zeile in table.Rows.Cast<DataRow>().Where(predicate).ToList())
            table.Rows.Remove(zeile);
    }

    public static Dictionary<TKey, TValue> AsDictionary<TKey, TValue>(this DataTable table, int keyColumn, int valueColumn)
    {
        var ergebnis = new Dictionary<TKey, TValue>();
        foreach (DataRow zeile in table.Rows)
            ergebnis[Konverter.Wandle(zeile[keyColumn], default(TKey))] = Konverter.Wandle(zeile[valueColumn], default(TValue));
        return ergebnis;
    }

    public static List<T> AsList<T>(this DataTable table) => table.Rows.Cast<DataRow>().Select(r => Konverter.Wandle(r[0], default(T))).ToList();

    public static List<T> AsList<T>(this DataTable table, string column) => table.Rows.Cast<DataRow>().Select(r => r.Get<T>(column)).ToList();
}

public static class DbConnectionEx
{
    /// <summary>Parameter kommen paarweise: Name, Wert, Name, Wert …</summary>
    public static DataTable Fill(this DbConnection connection, string sql, params object[] parameters)
    {
        using var befehl = Befehl(connection, sql, parameters);
        using var leser = befehl.ExecuteReader();
        var tabelle = new DataTable();
        for (int i = 0; i < leser.FieldCount; i++)
            tabelle.Columns.Add(Spaltenname(tabelle, leser.GetName(i)), leser.GetFieldType(i));
        var werte = new object[leser.FieldCount];
        tabelle.BeginLoadData();
        while (leser.Read())
        {
            leser.GetValues(werte);
            tabelle.Rows.Add(werte);
        }
        tabelle.EndLoadData();
        tabelle.AcceptChanges();
        return tabelle;
    }

    public static int ExecuteNonQuery(this DbConnection connection, string sql)
    {
        using var befehl = Befehl(connection, sql, []);
        return befehl.ExecuteNonQuery();
    }

    public static List<T> ExecuteList<T>(this DbConnection connection, string sql, int CommandTimeout = 30)
    {
        using var befehl = Befehl(connection, sql, []);
        befehl.CommandTimeout = CommandTimeout;
        using var leser = befehl.ExecuteReader();
        var ergebnis = new List<T>();
        while (leser.Read())
            ergebnis.Add(Konverter.Wandle(leser.GetValue(0), default(T)));
        return ergebnis;
    }

    // The command is not disposed here: the reader still needs it.
    public static DbDataReader ExecuteReader(this DbConnection connection, string sql, params object[] parameters)
        => Befehl(connection, sql, parameters).ExecuteReader();

    /// <summary>Legt die Temp-Tabelle mit der einen Spalte VID an und füllt sie mit den Werten.</summary>
    public static void Inject<T>(this DbConnection connection, IEnumerable<T> values, string tempTableName)
    {
        var typ = typeof(T) == typeof(decimal) ? "decimal(18,0)"
                : typeof(T) == typeof(int) ? "int"
                : typeof(T) == typeof(long) ? "bigint"
                : "nvarchar(max)";
        connection.ExecuteNonQuery($"CREATE TABLE {tempTableName} (VID {typ})");
        using var befehl = Befehl(connection, $"INSERT INTO {tempTableName} (VID) VALUES (@VID)", ["@VID", null]);
        foreach (var wert in values)
        {
            befehl.Parameters[0].Value = (object)wert ?? DBNull.Value;
            befehl.ExecuteNonQuery();
        }
    }

    public static List<string> GetColumnNames(this DbConnection connection, string table, string schema)
    {
        using var befehl = Befehl(connection, "SELECT name FROM sys.columns WHERE object_id = OBJECT_ID(@t)", ["@t", schema + "." + table]);
        using var leser = befehl.ExecuteReader();
        var namen = new List<string>();
        while (leser.Read())
            namen.Add(leser.GetString(0));
        return namen;
    }

    static DbCommand Befehl(DbConnection connection, string sql, object[] parameters)
    {
        var befehl = connection.CreateCommand();
        befehl.CommandText = sql;
        for (int i = 0; i + 1 < parameters.Length; i += 2)
        {
            var p = befehl.CreateParameter();
            p.ParameterName = (string)parameters[i];
            p.Value = parameters[i + 1] ?? DBNull.Value;
            befehl.Parameters.Add(p);
        }
        return befehl;
    }

    // Like SQL Server's data adapter: unnamed columns become Column1, Column2 …, repeated names get a number.
    static string Spaltenname(DataTable tabelle, string name)
    {
        var basis = string.IsNullOrEmpty(name) ? "Column" : name;
        int n = basis == name ? 0 : 1;
        var kandidat = n == 0 ? basis : basis + n;
        while (tabelle.Columns.Contains(kandidat))
            kandidat = basis + ++n;
        return kandidat;
    }
}

static class Konverter
{
    /// <summary>Wandelt (nicht castet) mit der aktuellen Kultur; DBNull/null/"" ergeben den Vorgabewert.</summary>
    internal static T Wandle<T>(object wert, T vorgabe)
    {
        if (wert is null or DBNull || wert is string { Length: 0 })
            return vorgabe;
        if (wert is T fertig)
            return fertig;
        var ziel = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        var kultur = CultureInfo.CurrentCulture;
        object ergebnis = ziel == typeof(bool) && wert is string s
            ? (bool.TryParse(s.Trim(), out var b) ? b : decimal.Parse(s, kultur) != 0)
            : Convert.ChangeType(wert, ziel, kultur);
        return (T)ergebnis;
    }
}
