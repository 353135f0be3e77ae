/*
 * Fills a DataTable from a MySqlCommand through a MySqlDataAdapter; the async form runs the same
 * blocking fill on a thread-pool thread through Task.Run rather than using asynchronous I/O.
 */
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

namespace MySql.Data.MySqlClient
{
    internal static class CommonMySqlClientExtensions
    {
        public static void Load(this DataTable dataset, MySqlCommand command)
        {
            using (var adp = new MySqlDataAdapter(command))
            {
                (adp as DbDataAdapter).Fill(dataset);
            }
        }

        public static async Task<DataTable> ExecuteTableAsync(this MySqlCommand command)
        {
            return await Task.Run(() => ExecuteTable(command));
        }

        public static DataTable ExecuteTable(this MySqlCommand command)
        {
            var table = new DataTable();
            // DataTable has no Load overload taking a MySqlCommand, so this resolves to the
            // extension above.
            table.Load(command);
            return table;
        }
    }
}
