/*
 * Checks the header cache's purge in a private temp directory. A first FileCacheManager creates
 * index.sdf, and the test writes two header rows straight through SQL CE. A second manager on the
 * same directory must then drop the row last read 181 days ago and keep the one read 179 days ago.
 * The purge runs on a worker thread, so the result is polled.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Threading;
using Privilix.Portable.DataModel;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// The header cache's expiry: each tree load opens the working directory's index.sdf and drops the headers not read
    /// for 180 days. Storing and reading headers goes through MeasureInfo (WPF types), so it is followed through the code.
    /// </summary>
    public class CacheTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name gives each test instance its own directory, which Dispose removes
        /// with all its contents.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "privilix-" + Guid.NewGuid().ToString("N"));

        public CacheTests()
        {
            Directory.CreateDirectory(_directory);
        }

        public void Dispose()
        {
            Directory.Delete(_directory, true);
        }

        [Fact]
        public void HeadersNotReadFor180DaysAreDroppedWhenTheCacheOpens()
        {
            // Setting Directory on this first manager creates index.sdf with the header table that
            // the inserts below need.
            Assert.True(new FileCacheManager { Directory = _directory }.IsInitialized);
            // The path is quoted so that a temp path with spaces still parses.
            var connectionString = string.Format("DataSource=\"{0}\"", Path.Combine(_directory, "index.sdf"));
            using (var connection = new SqlCeConnection(connectionString))
            {
                connection.Open();
                // Rows as FileCacheManager's insert writes them, last read 181 and 179 days ago.
                foreach (var days in new[] { 181, 179 })
                {
                    using (var insert = new SqlCeCommand("insert into [header] ([filename],[data],[archived],[time],[lastaccess]) values (@filename,@data,0,@time,@lastaccess)", connection))
                    {
                        insert.Parameters.AddWithValue("@filename", days + ".ms");
                        insert.Parameters.AddWithValue("@data", new byte[] { 1 });
                        insert.Parameters.AddWithValue("@time", new DateTime(2020, 1, 1));
                        insert.Parameters.AddWithValue("@lastaccess", DateTime.Now.AddDays(-days));
                        insert.ExecuteNonQuery();
                    }
                }
            }

            // Only construction matters here: assigning Directory again starts the purge.
            new FileCacheManager { Directory = _directory };

            // The purge runs on a worker.
            var left = Files(connectionString);
            // Polls at most 50 times at 100 ms, about 5 s in all, and stops once a single row is
            // left.
            for (int i = 0; i < 50 && left.Length > 1; i++)
            {
                Thread.Sleep(100);
                left = Files(connectionString);
            }
            Assert.Equal(new[] { "179.ms" }, left);
        }

        private static string[] Files(string connectionString)
        {
            // Rows are sorted by filename so the returned array compares in a fixed order.
            using (var connection = new SqlCeConnection(connectionString))
            using (var select = new SqlCeCommand("select [filename] from [header] order by [filename]", connection))
            {
                connection.Open();
                using (var reader = select.ExecuteReader())
                {
                    var files = new List<string>();
                    while (reader.Read())
                    {
                        files.Add(reader.GetString(0));
                    }
                    return files.ToArray();
                }
            }
        }
    }
}
