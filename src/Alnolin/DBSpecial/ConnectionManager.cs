using System.Data.Common;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Liefert offene Verbindungen zur Datenbank; der Aufrufer gibt sie frei.
    /// </summary>
    public static class ConnectionManager
    {
        /// <summary>
        /// Öffnet eine Verbindung mit der Einstellung ConnectionStrings:Alnolin aus appsettings.json
        /// neben dem Programm oder der Umgebung (ConnectionStrings__Alnolin). Die Einstellung wird bei
        /// jedem Aufruf neu gelesen, so dass ein Test sie umlenken kann. Die drei Parameter geben die
        /// Aufrufer stets als null; es gilt allein die Einstellung.
        /// </summary>
        public static DbConnection GetConnection(string? Server = null, string? Datenbank = null, string? Benutzer = null)
        {
            IConfiguration einstellungen = new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
                .AddEnvironmentVariables()
                .Build();

            string verbindung = einstellungen.GetConnectionString("Alnolin")
                ?? throw new InvalidOperationException("Die Einstellung ConnectionStrings:Alnolin fehlt.");

            var connection = new SqlConnection(verbindung);
            connection.Open();
            return connection;
        }
    }
}
