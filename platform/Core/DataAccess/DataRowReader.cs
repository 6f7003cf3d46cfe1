/*
 * Extension methods that convert the object-typed cells from ExecuteDataTable into the ints,
 * bools, strings, dates and enums the DAOs assign.
 */
using System;
using System.Data;
using System.Globalization;

namespace TrackIt.Core.DataAccess
{
    /// <summary>
    /// Reads the columns of a SQLite row into the types of the business objects.
    /// </summary>
    internal static class DataRowReader
    {
        public static int GetInt(this DataRow row, string column)
        {
            return Convert.ToInt32(row[column]);
        }

        public static bool GetBool(this DataRow row, string column)
        {
            // Any nonzero integer reads as true; a NULL cell makes Convert throw.
            return Convert.ToInt64(row[column]) != 0;
        }

        public static string GetString(this DataRow row, string column)
        {
            // DBNull maps to null rather than to an empty string.
            return row[column] == DBNull.Value ? null : Convert.ToString(row[column]);
        }

        public static DateTime GetDate(this DataRow row, string column)
        {
            // A NULL cell reaches DateTime.Parse as null, which throws.
            return DateTime.Parse(row.GetString(column), CultureInfo.InvariantCulture);
        }

        public static T GetEnum<T>(this DataRow row, string column) where T : struct
        {
            // Case-sensitive: the text must match a member name, as written by ToString().
            return (T)Enum.Parse(typeof(T), row.GetString(column));
        }
    }
}
