// Stand-in for System.Data.SqlServerCe.SqlCeConnection (SQL Server Compact 4.0): a connection to the SQLite file named by "Data Source".
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : IDisposable
    {
        internal readonly SqliteConnection Connection;

        /// <summary>
        /// Only the file is taken from a SQL CE connection string ("Data Source" or "DataSource"); keys such as
        /// "Max Database Size" have no SQLite counterpart. The file must exist, as with SQL CE: Open never creates it.
        /// </summary>
        public SqlCeConnection(string connectionString)
        {
            var builder = new SqliteConnectionStringBuilder { DataSource = DataSource(connectionString), Mode = SqliteOpenMode.ReadWrite };
            Connection = new SqliteConnection(builder.ToString());
        }

        internal static string DataSource(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            object file;
            if (builder.TryGetValue("Data Source", out file) || builder.TryGetValue("DataSource", out file))
                return Convert.ToString(file).Trim();
            throw new ArgumentException("The connection string names no Data Source.", nameof(connectionString));
        }

        /// <summary>
        /// SQLite reads the file only at the first statement; reading the schema version here makes a file that is not a
        /// database fail at Open, as SQL CE does.
        /// </summary>
        public void Open()
        {
            Connection.Open();
            using (var command = Connection.CreateCommand())
            {
                command.CommandText = "PRAGMA schema_version";
                command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }
}
