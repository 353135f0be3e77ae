/*
 * Runs a MySqlCommand and gathers its result rows into a new DataTable through a MySqlDataAdapter,
 * either blocking or wrapped in a task.
 */
using System.Data;
using System.Threading.Tasks;

namespace MySql.Data.MySqlClient
{
    internal static class CommonMySqlClientExtensions
    {
        public static void Load(this DataTable dataset, MySqlCommand command)
        {
            // Only the adapter is disposed here; the command stays with the caller.
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
            {
                adapter.Fill(dataset);
            }
        }

        public static async Task<DataTable> ExecuteTableAsync(this MySqlCommand command)
        {
            // Task.Run moves the blocking fill onto a thread-pool thread.
            return await Task.Run(() => ExecuteTable(command));
        }

        public static DataTable ExecuteTable(this MySqlCommand command)
        {
            DataTable table = new DataTable();
            table.Load(command);
            return table;
        }
    }
}
