using System;
using System.Data;

namespace netExtensionLib.Sql
{
    public static class DataRowExtension
    {
        /// <summary>
        /// The cell converted to T (nullable T for its underlying type); default(T) for NULL.
        /// </summary>
        public static T GetCellAs<T>(this DataRow row, string column)
        {
            var value = row[column];
            if (value == null || value == DBNull.Value)
            {
                return default(T);
            }
            if (value is T typed)
            {
                return typed;
            }
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
