/*
 * Reads a named column, giving default(T) for a database null and otherwise casting the boxed
 * value to T.
 */
using System;
using System.Data.SqlClient;

namespace Nordetra.Data
{
    public static class SqlDataReaderExtensions
    {
        public static T GetValueOrDefault<T>(this SqlDataReader reader, string columnName)
        {
            if (reader[columnName] != DBNull.Value)
            {
                // This is an unboxing cast, so T must match the stored type exactly; reading an
                // int column as long throws InvalidCastException.
                return (T)reader[columnName];
            }
            return default(T);
        }
    }
}
