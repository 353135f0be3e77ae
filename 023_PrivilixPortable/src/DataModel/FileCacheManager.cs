/*
 * Caches measurement data blocks in a SQL Server Compact file, index.sdf, inside a chosen
 * directory, keyed by file path and measure time. Setting Directory opens or creates that
 * database; opening an existing one also starts a background deletion of rows not read within
 * KeepDataFor. Insert and Delete queue their work on background tasks, while Get reads at once and
 * adds the (time, path) pair to a buffer. Each Get restarts a one-second timer, so lastaccess
 * updates are written in one batch a second after reads stop. _updateBuffer is both that queue and
 * the lock that keeps database setup and the timer flush apart. Database errors are swallowed, so
 * failing calls do nothing or return null.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace Privilix.Portable.DataModel
{
    public sealed class FileCacheManager : IDisposable
    {
        private string _directory;
        /// <summary>
        /// Debounce timer: Get stops and restarts it, so Elapsed fires 1000 ms after the last read,
        /// and the handler stops it again.
        /// </summary>
        private readonly Timer _updateTimer = new Timer(1000);
        /// <summary>
        /// Null means no usable database; Insert checks this, whereas Get checks only
        /// IsInitialized.
        /// </summary>
        private string _connectionString;
        private const string FILENAME = "index.sdf";
        /// <summary>
        /// Rows whose lastaccess is older than now minus this span are removed by Cleanup.
        /// </summary>
        private TimeSpan _keepDataFor = TimeSpan.FromDays(180);
        /// <summary>
        /// Pending (measure time, file path) pairs read by Get and waiting for their lastaccess
        /// update; also used as the lock object.
        /// </summary>
        private readonly List<KeyValuePair<DateTime, string>> _updateBuffer = new List<KeyValuePair<DateTime, string>>();

        public FileCacheManager()
        {
            // The timer is only wired here; the first Get starts it.
            _updateTimer.Elapsed += _updateTimer_Elapsed;
        }

        public string Directory
        {
            get { return _directory; }
            set
            {
                _directory = value;
                // Every assignment, even of the same value, re-runs the database check
                // synchronously on the caller's thread.
                CheckDatabase();
            }
        }

        /// <summary>
        /// Shared instance; the constructor is public, so separate instances with their own timer
        /// and buffer can also exist.
        /// </summary>
        private static readonly FileCacheManager factory = new FileCacheManager();

        public static FileCacheManager Factory
        {
            get { return factory; }
        }

        /// <summary>
        /// Set to true at the end of every CheckDatabase run, failed ones included, so it means
        /// "check finished", not "database usable".
        /// </summary>
        public bool IsInitialized { get; set; }

        private void CheckDatabase()
        {
            lock (_updateBuffer)
            {
                IsInitialized = false;

                try
                {
                    _connectionString = null;
                    // An empty or missing directory leaves _connectionString null; the finally
                    // block still sets IsInitialized.
                    if (string.IsNullOrEmpty(_directory) || !System.IO.Directory.Exists(_directory)) { return; }

                    var filename = Path.Combine(_directory, FILENAME);
                    var connectionString = string.Format("DataSource=\"{0}\" ;Max Database Size=4091", filename);

                    // An existing file that opens is reused: pending updates are dropped, and
                    // Cleanup runs on a background task, so cleanup happens only when an existing
                    // database is opened.
                    if (File.Exists(filename) && TestConnection(connectionString))
                    {
                        _connectionString = connectionString;
                        _updateBuffer.Clear();
                        Task.Factory.StartNew(Cleanup);
                        return;
                    }

                    // Otherwise a new database is created; any error in creation or schema setup
                    // is caught below and leaves _connectionString null.
                    using (var engine = new SqlCeEngine(connectionString))
                    {
                        engine.CreateDatabase();
                    }

                    using (var connection = new SqlCeConnection(connectionString))
                    {
                        connection.Open();

                        // Single table: path, data blob, archived flag, measure time and last read
                        // time; the index on time serves the time-based lookups used by Get,
                        // Delete and the access update.
                        using (var cmd = new SqlCeCommand("CREATE TABLE [header] (    [filename] ntext NOT NULL  , [data] image NOT NULL  , [archived] bit NOT NULL  , [time] datetime NOT NULL  , [lastaccess] datetime NOT NULL  );",
                                       connection))
                        {
                            cmd.ExecuteNonQuery();
                        }


                        using (var cmd = new SqlCeCommand("CREATE INDEX [ix_time] ON [header] ([time] ASC);", connection))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Assigned only after the schema was built, so a half-created database is
                    // never used.
                    _connectionString = connectionString;
                }
                catch
                {
                    _connectionString = null;
                }
                finally
                {
                    IsInitialized = true;
                }
            }
        }

        public TimeSpan KeepDataFor
        {
            get { return _keepDataFor; }
            // A new value takes effect at the next Cleanup, which runs only when Directory is set
            // to an existing database.
            set { _keepDataFor = value; }
        }

        /// <summary>
        /// Reads _connectionString when the task runs; with the default 180 days, a row last read
        /// 181 days ago is deleted and one read 179 days ago is kept. Errors are ignored.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                using (var connection = new SqlCeConnection(_connectionString))
                {
                    connection.Open();

                    using (var cmd = new SqlCeCommand("delete from [header] where [lastaccess]<@lastaccess", connection))
                    {
                        var x = DateTime.Now - _keepDataFor;
                        cmd.Parameters.AddWithValue("@lastaccess", x);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        public void Delete(params MeasureInfo[] info)
        {
            // Null or empty input is a no-op; otherwise the deletion is fire-and-forget, and the
            // caller learns nothing of completion or errors.
            if (info == null || info.Length == 0) { return; }
            Task.Factory.StartNew(DeleteAsync, info);
        }

        private void DeleteAsync(object state)
        {
            try
            {
                var info = state as MeasureInfo[];
                if (info == null) { return; }
                // Each MeasureInfo supplies its Time and FileName as the row key.
                DeleteEntries(info, m => m.Time, m => m.FileName);
            }
            catch { }
        }

        /// <summary>
        /// Opens one connection and reuses one prepared command, replacing its parameters for each
        /// item; a row is deleted when its time is equal and its filename matches the path with
        /// LIKE. An exception on one item ends the batch, and the items after it stay.
        /// </summary>
        private void DeleteEntries<T>(IEnumerable<T> items, Func<T, DateTime> timeSelector, Func<T, string> pathSelector)
        {
            try
            {
                using (var connection = new SqlCeConnection(_connectionString))
                {
                    connection.Open();
                    using (var cmd = new SqlCeCommand("delete from [header] where [time]=@time and [filename] LIKE @filename", connection))
                    {
                        cmd.Prepare();
                        foreach (var item in items)
                        {
                            DateTime time = timeSelector(item);
                            string path = pathSelector(item);

                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue("@time", time);
                            cmd.Parameters.AddWithValue("@filename", path);

                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch { }
        }

        public void Insert(DeviceMeasurement measurement, string path, DateTime time)
        {
            // Skipped when no database is open; the tuple carries measurement, path and time to
            // InsertAsync on a background task.
            if (string.IsNullOrEmpty(_connectionString)) { return; }
            Task.Factory.StartNew(InsertAsync, new Tuple<DeviceMeasurement, string, DateTime>(measurement, path, time));
        }

        public DeviceMeasurement Get(string path, DateTime time, MeasureInfo info)
        {
            try
            {
                // With IsInitialized true but no connection string, opening fails and the catch
                // returns null.
                if (!IsInitialized) { return null; }
                using (var connection = new SqlCeConnection(_connectionString))
                {
                    connection.Open();
                    using (var cmd = new SqlCeCommand("select [data],[archived],[time] from [header] where [time]=@time and [filename] like @filename", connection))
                    {
                        cmd.Parameters.AddWithValue("@filename", path);
                        cmd.Parameters.AddWithValue("@time", time);

                        using (var reader = cmd.ExecuteReader())
                        {
                            // Returns from the first matching row only; the result holds one Data
                            // block with the stored bytes and archived flag, and takes its time
                            // from the row. A null info.Parent makes the constructor throw, which
                            // yields null.
                            while (reader.Read())
                            {
                                var measurement = new DeviceMeasurement(info.Parent.ParentDevice, info.Parent)
                                {
                                    Blocks = {
                                        new DeviceMeasurement.Block
                                        {
                                            Data = reader.GetValue(0) as byte[],
                                            IsArchived = reader.GetBoolean(1),
                                            Type = DeviceMeasurement.BlockType.Data
                                        }
                                    },
                                    Time = reader.GetDateTime(2)
                                };

                                lock (_updateBuffer)
                                {
                                    // Queues the caller's time and path, not the row's values;
                                    // restarting the timer delays the flush until reads pause for
                                    // one second.
                                    _updateBuffer.Add(new KeyValuePair<DateTime, string>(time, path));
                                    _updateTimer.Stop();
                                    _updateTimer.Start();
                                }
                                return measurement;
                            }
                        }
                    }
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs on a thread-pool thread under the buffer lock, so buffer writes in Get wait for it.
        /// </summary>
        private void _updateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_updateBuffer)
            {
                try
                {
                    _updateTimer.Stop();

                    using (var connection = new SqlCeConnection(_connectionString))
                    {
                        connection.Open();

                        using (var cmd = new SqlCeCommand("update header set [lastaccess]=@lastaccess where [time]=@time and [filename] LIKE @filename", connection))
                        {
                            cmd.Prepare();

                            // One timestamp is used for every buffered entry in the batch.
                            var time = DateTime.Now;

                            foreach (var entry in _updateBuffer)
                            {
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@lastaccess", time);
                                cmd.Parameters.AddWithValue("@time", entry.Key);
                                cmd.Parameters.AddWithValue("@filename", entry.Value);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch
                { return; }
                finally
                {
                    // The buffer is cleared whether or not the updates succeeded, so failed
                    // updates are dropped rather than retried.
                    _updateBuffer.Clear();
                }
            }
        }

        /// <summary>
        /// Only the first block of type Data is stored; a measurement without one is skipped.
        /// lastaccess starts at insert time, so a new row survives cleanup for at least
        /// KeepDataFor. No existing row is checked, so inserting the same path and time twice
        /// stores two rows.
        /// </summary>
        private void InsertAsync(object state)
        {
            try
            {
                var value = state as Tuple<DeviceMeasurement, string, DateTime>;
                if (value == null || string.IsNullOrEmpty(_connectionString)) { return; }

                var block = value.Item1.Blocks.FirstOrDefault(b => b.Type == DeviceMeasurement.BlockType.Data);
                if (block == null) { return; }

                using (var connection = new SqlCeConnection(_connectionString))
                {
                    connection.Open();

                    using (var cmd = new SqlCeCommand("insert into [header] ([filename],[data],[archived],[time],[lastaccess]) values (@filename,@data,@archived,@time,@lastaccess)", connection))
                    {
                        cmd.Parameters.AddWithValue("@filename", value.Item2);
                        cmd.Parameters.AddWithValue("@data", block.Data);
                        cmd.Parameters.AddWithValue("@archived", block.IsArchived);
                        cmd.Parameters.AddWithValue("@time", value.Item3);
                        cmd.Parameters.AddWithValue("@lastaccess", DateTime.Now);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens and closes a connection; any exception means false.
        /// </summary>
        private static bool TestConnection(string cs)
        {
            try
            {
                using (var connection = new SqlCeConnection(cs))
                {
                    connection.Open();
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only the timer is disposed; entries still in the buffer are not written.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _updateTimer.Dispose();
            }
            catch { }
        }
    }
}
