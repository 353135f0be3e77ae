// Stand-in for System.Data.SqlServerCe.SqlCeCommand (SQL Server Compact 4.0): runs the statement on SQLite.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// The SQL CE statements of the callers (bracketed names, the types ntext, image, bit and datetime, @ parameters) run on
    /// SQLite as they are written. DateTime parameters are stored as sortable text, so = and &lt; on them compare as times.
    /// </summary>
    public class SqlCeCommand : IDisposable
    {
        private readonly SqliteCommand _command;

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            _command = new SqliteCommand(commandText, connection.Connection);
        }

        public SqliteParameterCollection Parameters
        {
            get { return _command.Parameters; }
        }

        public void Prepare()
        {
            _command.Prepare();
        }

        public int ExecuteNonQuery()
        {
            return _command.ExecuteNonQuery();
        }

        public DbDataReader ExecuteReader()
        {
            return _command.ExecuteReader();
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
