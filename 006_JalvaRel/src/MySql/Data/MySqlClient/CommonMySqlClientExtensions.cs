/*
 * Adds helpers that run a MySqlCommand through a data adapter and return the rows as a DataTable;
 * the async form runs the blocking version on a thread-pool thread.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace MySql.Data.MySqlClient
{
    internal static class CommonMySqlClientExtensions
    {
        public static void Load(
            this DataTable dataset,
            MySqlCommand command)
        {
            // The adapter is disposed after Fill; the command is left for the caller to dispose.
            using (var da = new MySqlDataAdapter(command))
            { da.Fill(dataset); }
        }
        public static async Task<DataTable> ExecuteTableAsync(
           this MySqlCommand command)
        {
            return await Task.Run(
                () => command.ExecuteTable());
        }
        public static DataTable ExecuteTable(
           this MySqlCommand command)
        {
            DataTable dataset = new DataTable();
            dataset.Load(command);
            return dataset;
        }
    }
}
