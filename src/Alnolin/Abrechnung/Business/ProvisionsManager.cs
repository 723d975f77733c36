/*
 * Supports bulk writes of bookings. CreateTransport turns a list of objects into a DataTable with
 * one column per public property. PrepareDezimalwerte then trims decimal values to the scale the
 * target SQL Server columns declare, reading sys.columns inside the caller's transaction.
 * FreigabeComparer matches Freigabe entries by contract and cancellation ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;

namespace Alnolin.Abrechnung.Business
{
    public class ProvisionsManager : BaseManager
    {
        public ProvisionsManager(DataManager dm) : base(dm){}

        internal static DataTable CreateTransport<T>(List<T> buchungen)
        {
            DataTable tabelle = new();
            PropertyInfo[] properties = typeof(T).GetProperties();

            foreach (PropertyInfo property in properties) 
            {
                // DataColumn cannot hold Nullable<T>, so an int? property becomes an Int32 column.
                tabelle.Columns.Add(property.Name, Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
            }

            foreach (T objekt in buchungen)
            {
                DataRow row = tabelle.NewRow();
                foreach (var property in properties)
                {
                    // Null property values are stored as DBNull.
                    row[property.Name] = property.GetValue(objekt) ?? DBNull.Value;
                }
                tabelle.Rows.Add(row);
            }
            return tabelle;
        }

        internal static void PrepareDezimalwerte(DataTable daten, DbConnection connection, DbTransaction transaction, string tabelle, Dictionary<string, string> mapping, bool umgekehrt = false)
        {
            // Keyed by column name, ignoring case, so mapping names need not match the catalog's
            // casing.
            Dictionary<string, (byte Typ, byte Scale)> spalteninfo = new(StringComparer.OrdinalIgnoreCase);
            using (var commandschema = connection.CreateCommand())
            {
                commandschema.Transaction = transaction;
                commandschema.CommandText = @"SELECT name, system_type_id, scale FROM sys.columns WHERE object_id = OBJECT_ID(@Tabelle)";
                DbParameter paramname = commandschema.CreateParameter();
                paramname.ParameterName = "@Tabelle";
                paramname.DbType = DbType.String;
                paramname.Value = tabelle;
                commandschema.Parameters.Add(paramname);
                using (var reader = commandschema.ExecuteReader())
                    while (reader.Read())
                        spalteninfo.Add(reader.GetString(0), (reader.GetByte(1), reader.GetByte(2)));
            }
            // Normally the key names the DataTable column and the value names the target column;
            // umgekehrt swaps the roles. A target name absent from sys.columns throws
            // KeyNotFoundException.
            foreach (var Kv in mapping)
            {
                var spalte = umgekehrt ? Kv.Value : Kv.Key;
                var info = spalteninfo[umgekehrt ? Kv.Key : Kv.Value];
                // In SQL Server, system_type_id 106 is decimal and 108 is numeric.
                if (info.Typ == 106 || info.Typ == 108)
                {
                    var spalteNummer = daten.Columns[spalte];
                    foreach (DataRow zeile in daten.Rows)
                    {
                        if (!zeile.IsNull(spalteNummer))
                        {
                            var zahl = new System.Data.SqlTypes.SqlDecimal((decimal)zeile[spalteNummer]);
                            // With fRound false, AdjustScale truncates: 1.23456 (scale 5) into a
                            // scale-2 column is adjusted by -3 to 1.23.
                            if (zahl.Scale > info.Scale)
                                zeile[spalteNummer] = System.Data.SqlTypes.SqlDecimal.AdjustScale(zahl, info.Scale - zahl.Scale, false).Value;
                        }
                    }
                }
            }
        }

        protected class FreigabeComparer : IEqualityComparer<Freigabe>
        {
            public bool Equals(Freigabe x, Freigabe y) => x.VertragsID == y.VertragsID && x.StornoID == y.StornoID;

            /// <summary>
            /// Both fields used in Equals feed the hash, so equal entries hash alike; a null
            /// StornoID counts as 0.
            /// </summary>
            public int GetHashCode(Freigabe obj) => (int)obj.VertragsID * (int)(obj.StornoID ?? 0) % int.MaxValue;
        }
    }
}
