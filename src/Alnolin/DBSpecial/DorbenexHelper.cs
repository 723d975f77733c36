using System.Data.Common;

namespace Alnolin.DBSpecial.Helper
{
    /// <summary>
    /// Vergibt IDs über die Tabelle tabellen, die je Tabelle die höchste vergebene ID (maxid) hält.
    /// </summary>
    public static class DorbenexHelper
    {
        /// <summary>
        /// Reserviert die nächste ID der Tabelle, mit anzahl einen Block, und liefert dessen erste ID: maxid
        /// wird in einer Anweisung erhöht, so dass gleichzeitige Aufrufer nie dieselbe ID erhalten. Mit
        /// transaction läuft die Reservierung in dieser Transaktion und wird mit ihr zurückgenommen.
        /// </summary>
        public static decimal GetNewID(string table, DbConnection connection, DbTransaction? transaction, int anzahl = 1)
        {
            using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            // OUTPUT deleted.maxid returns the value before the increment, so the new ID is one more.
            command.CommandText = "UPDATE tabellen SET maxid=maxid+@Anzahl OUTPUT deleted.maxid WHERE name=@Name";
            foreach (var (parameter, wert) in new (string, object)[] { ("@Anzahl", anzahl), ("@Name", table) })
            {
                DbParameter p = command.CreateParameter();
                p.ParameterName = parameter;
                p.Value = wert;
                command.Parameters.Add(p);
            }
            object? maxid = command.ExecuteScalar();
            if (maxid == null || maxid is DBNull)
                throw new InvalidOperationException($"Die Tabelle {table} hat keinen Eintrag in tabellen.");
            return Convert.ToDecimal(maxid) + 1;
        }
    }
}
