using System;
using System.Data;

namespace netExtensionLib.Sql
{
    public static class DataRecordExtension
    {
        /// <summary>
        /// Whether the named column of the current row is NULL.
        /// </summary>
        public static bool IsNull(this IDataRecord record, string column)
        {
            return record.IsDBNull(record.GetOrdinal(column));
        }

        /// <summary>
        /// Whether the result has a column of that name (case-insensitive).
        /// </summary>
        public static bool HasColumn(this IDataRecord record, string column)
        {
            for (int i = 0; i < record.FieldCount; i++)
            {
                if (string.Equals(record.GetName(i), column, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
