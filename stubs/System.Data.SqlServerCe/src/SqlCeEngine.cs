// Stand-in for System.Data.SqlServerCe.SqlCeEngine (SQL Server Compact 4.0): CreateDatabase makes the database file, here a SQLite file.
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public class SqlCeEngine : IDisposable
    {
        private readonly string _file;

        public SqlCeEngine(string connectionString)
        {
            _file = SqlCeConnection.DataSource(connectionString);
        }

        /// <summary>
        /// Creates an empty database file; like SQL CE it fails when the file already exists.
        /// </summary>
        public void CreateDatabase()
        {
            if (File.Exists(_file))
                throw new IOException("The database file already exists: " + _file);
            var builder = new SqliteConnectionStringBuilder { DataSource = _file, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false };
            using (var connection = new SqliteConnection(builder.ToString()))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // Writes the file header, so the new file is a database and not an empty file.
                    command.CommandText = "PRAGMA user_version=1";
                    command.ExecuteNonQuery();
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
