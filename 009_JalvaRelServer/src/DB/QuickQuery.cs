/*
 * Binds the generic quick-query base to MySQL by supplying the connection string, parameter
 * binding and last-insert-id lookup.
 */
using MySql.Data.MySqlClient;
using netExtensionLib.Sql;

namespace JalvaRel.Server.DB
{
    internal class QuickQuery : QuickQueryBase<MySqlConnection, MySqlCommand>
    {
        public QuickQuery()
        {
            // Read once per instance when it is constructed.
            ConnectionString = SqlCommands.ConnectionString;
        }

        protected override void AddWithValue(MySqlCommand command, string paraneter, object value)
        {
            command.Parameters.AddWithValue(paraneter, value);
        }

        protected override long GetLastInsertedId(MySqlCommand command)
        {
            // Taken from the command after an insert runs.
            return command.LastInsertedId;
        }
    }
}
