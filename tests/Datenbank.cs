using System.Globalization;
using System.Runtime.CompilerServices;
using Alnolin.DBSpecial.Helper;
using BJ.DB;

namespace Tests;

/// <summary>
/// Tests, die ConnectionManager auf ihre eigene Datenbank lenken, laufen nacheinander.
/// </summary>
[CollectionDefinition("Datenbank", DisableParallelization = true)]
public class DatenbankCollection { }

/// <summary>
/// Eine frische Datenbank aus Schema.sql, auf die ConnectionManager über die Umgebung zeigt.
/// </summary>
public sealed class TestDatenbank : IDisposable
{
    [ModuleInitializer]
    internal static void Deutsch()
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
    }

    public string Pfad { get; } = Path.Combine(Path.GetTempPath(), $"alnolin-test-{Guid.NewGuid():N}.db");

    public TestDatenbank()
    {
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        Environment.SetEnvironmentVariable("ConnectionStrings__Alnolin", $"Data Source={Pfad}");
        Ausfuehren(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
    }

    /// <summary>
    /// Führt SQL aus; Parameter als Paare aus Name und Wert.
    /// </summary>
    public void Ausfuehren(string sql, params object[] parameter)
    {
        using var connection = ConnectionManager.GetConnection();
        connection.Fill(sql, parameter);
    }

    public DataTable Lesen(string sql)
    {
        using var connection = ConnectionManager.GetConnection();
        return connection.Fill(sql);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ConnectionStrings__Alnolin", null);
        File.Delete(Pfad);
    }
}
