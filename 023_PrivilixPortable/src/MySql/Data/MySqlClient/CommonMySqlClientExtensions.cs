/*
 * DataTable helpers for MySqlCommand. ExecuteTable fills a new table through a MySqlDataAdapter
 * that is disposed after the fill. ExecuteTableAsync runs that same synchronous work on a
 * thread-pool thread via Task.Run.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Threading.Tasks;

namespace MySql.Data.MySqlClient
{
    internal static class CommonMySqlClientExtensions
    {
        public static void Load(this DataTable dataset, MySqlCommand command)
        {
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(command))
            {
                adapter.Fill(dataset);
            }
        }


        /// <summary>
        /// The awaiting caller is not blocked, but the query still occupies a worker thread.
        /// </summary>
        public async static Task<DataTable> ExecuteTableAsync(this MySqlCommand command)
        {
            return await Task.Run(() =>
            {
                return command.ExecuteTable();
            });
        }

        public static DataTable ExecuteTable(this MySqlCommand command)
        {
            DataTable dataSource = new DataTable();
            dataSource.Load(command);
            return dataSource;
        }
    }
}
