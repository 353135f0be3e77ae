/*
 * Thins out old per-device signal data in a MySQL archive on a background timer. Initialize
 * replaces the static Default instance: it disposes the old one, drops a server-side trim event,
 * reads the settings and calls Init. Init syncs the device list into an XML progress file and
 * starts a ten-minute timer. On each tick, Decimate walks every device from its saved MaxTime
 * toward a cutoff KeepIntactDays in the past and finds the first day holding signals. It splits
 * that day's records with DeviceDecimationData.Separate and merges each keep set through the
 * plugin for the device type. Finally it deletes the merged and duplicate rows and saves progress.
 */
using JalvaRel.Data;
using JalvaRel.Server.DB;
using MySql.Data.MySqlClient;
using netExtensionLib.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;

namespace JalvaRel.Server.Decimation
{
    public class DatabaseDecimation : IDisposable
    {
        public const string TRIM_EVENT = "archive_trim_event";
        /// <summary>
        /// The order matters: the old instance is disposed first so its timer no longer fires, and
        /// the event is dropped before the new instance starts its own timer in Init.
        /// </summary>
        public static void Initialize(string connectionString)
        {
            Default?.Dispose();
            TryDropEvent(connectionString);
            Default = new DatabaseDecimation(
                TryGetConfig(connectionString),
                connectionString);
            Default.Init();
        }

        public static string GetBaseDir()
        {
            // Info files are kept beside the entry assembly, in a decimation subfolder created by
            // the constructor.
            var file = new FileInfo(Assembly.GetEntryAssembly().Location);
            return file.Directory.FullName;
        }

        /// <summary>
        /// Removes a MySQL scheduled event of that name so it does not trim the same tables
        /// alongside this class. Any failure, including a connection error, is ignored.
        /// </summary>
        private static void TryDropEvent(string connectionString)
        {
            try
            {
                using (var connection = new MySqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new MySqlCommand($"drop event if exists {TRIM_EVENT}", connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Default configuration fabric
        /// </summary>
        private static DecimationConfig TryGetConfig(string connectionString)
        {
            // If the query succeeds but no row names TRIM_EVENT, the DecimationConfig defaults are
            // used. Any exception instead yields 3 datasets per day and 1095 days.
            try
            {
                var config = new DecimationConfig();
                using (var connection = new MySqlConnection(connectionString))
                {
                    connection.Open();
                    using (var command = new MySqlCommand("select * from event_settings", connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (reader.GetString("event_name") == TRIM_EVENT)
                                {
                                    // p0 is taken as months of 30 days, so p0 = 6 gives 180 days;
                                    // the TimeSpan round trip returns the same whole number. p1 is
                                    // raised to at least 1 dataset per day.
                                    config.KeepIntactDays = (int)TimeSpan.FromDays(reader.GetInt32("p0") * 30).TotalDays;
                                    config.DataetsPerDay = (uint)Math.Max(reader.GetInt32("p1"), 1);
                                }
                            }
                        }
                    }
                }
                return config;
            }
            catch
            {
                return new DecimationConfig()
                {
                    DataetsPerDay = 3,
                    KeepIntactDays = (int)TimeSpan.FromDays(1095).TotalDays
                };
            }
        }
        /// <summary>
        /// Default instance of decimation tool
        /// </summary>
        private static DatabaseDecimation Default { get; set; }
        static string GetDatabaseName(string connectionString)
        {
            try
            {
                // Returns null if the connection string cannot be parsed. The info file name then
                // has nothing between its two dots.
                return new MySqlConnectionStringBuilder(connectionString).Database;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Timer
        /// </summary>
        private System.Timers.Timer Timer { get; } = new System.Timers.Timer(TimeSpan.FromMinutes(10).TotalMilliseconds);

        /// <summary>
        /// Maps a device type string to its merge plugin. Decimate looks up each device's
        /// DeviceType here, and a device with no entry is not merged.
        /// </summary>
        internal Dictionary<string,IDatasetMergePlugin> Plugins { get; } = new Dictionary<string, IDatasetMergePlugin>();

        /// <summary>
        /// Constructor
        /// </summary>
        public DatabaseDecimation(DecimationConfig config, string connectionString)
        {
            this.Config = config;
            this.ConnectionString = connectionString;

            this.InfoPath = Path.Combine(GetBaseDir(), "decimation");
            if (!Directory.Exists(InfoPath))
                Directory.CreateDirectory(InfoPath);
            // The database name is part of the file name, so servers that use different databases
            // keep separate progress.
            this.InfoPath = Path.Combine(this.InfoPath, $"decimation-info.{GetDatabaseName(this.ConnectionString)}.xml");

            // LoadOrCreate returns an empty DecimationInfo when the file is missing or cannot be
            // read, so every device then starts from its default MaxTime.
            this.Info = DecimationInfo.LoadOrCreate(InfoPath);

            List<IDatasetMergePlugin> plugins = new List<IDatasetMergePlugin>();
            plugins.Add(new GISDMMergePlugin());
            plugins.Add(new CDMv2MergePlugin());

            foreach(var plugin in plugins)
            {
                foreach(var dt in plugin.DeviceTypes)
                {
                    // The first plugin to list a device type keeps it. The GISDM plugin is
                    // registered before the CDMv2 one.
                    if (!Plugins.ContainsKey(dt))
                    {
                        Plugins.Add(dt, plugin);
                    }
                }
            }

            Timer.Elapsed += Timer_Elapsed;
        }
        /// <summary>
        /// Info file path
        /// </summary>
        public string InfoPath { get; }

        /// <summary>
        /// Do Init
        /// </summary>
        public void Init()
        {
            // This holds IOLock so the sync does not interleave with progress saves from a running
            // Decimate.
            lock (IOLock)
            {
                // Обновляем список устройств
                bool change = false;
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    List<long> ids = new List<long>();
                    using (var command = new MySqlCommand("select * from dat_device", connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var id = reader.GetInt64("id_device");
                                ids.Add(id);

                                var di = Info.Devices.FirstOrDefault(d => d.Id == id);
                                // A device new to the info file is added with its type from
                                // s_type. Its MaxTime is not set here.
                                if (di == null)
                                {
                                    di = new DeviceDecimationInfo() { Id = id, DeviceType = reader.GetString("s_type") };
                                    Info.Devices.Add(di);
                                    change = true;
                                }
                                var un = reader.GetInt64("unique_number");
                                // The unique number is refreshed on every Init, because it appears
                                // in the log lines.
                                if(di.UN!=un)
                                {
                                    di.UN = un;
                                    change = true;
                                }
                            }
                        }
                    }
                    // The loop runs over a copy so that devices gone from dat_device can be
                    // removed from Info.Devices while iterating.
                    foreach (var di in Info.Devices.ToList())
                    {
                        if (!ids.Contains(di.Id))
                        {
                            Info.Devices.Remove(di);
                            change = true;
                        }
                    }

                    if (change)
                        SaveInfo();
                }
                // The first tick comes ten minutes after Init, not immediately.
                Timer.Start();
            }
        }
        /// <summary>
        /// Configuration
        /// </summary>
        public DecimationConfig Config { get; }

        /// <summary>
        /// Main timer tick event
        /// </summary>
        private async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stopping first keeps a long run from overlapping the next tick. The timer
                // otherwise keeps firing at its interval, and the async void handler would start a
                // second Decimate.
                Timer.Stop();
                await Decimate();
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
            finally
            {
                // The timer restarts after success and after failure alike, unless the instance
                // was disposed.
                TryRestart();
            }
        }
        private void TryRestart()
        {
            if (IsDisposed)
                return;
            // This takes the same lock that Dispose holds while disposing the timer. The second
            // IsDisposed check inside it keeps Start from being called on a timer that Dispose has
            // just released.
            lock (Timer)
            {
                try
                {
                    if (IsDisposed)
                        return;
                    Timer.Start();
                }
                catch
                {

                }
            }
        }
        private async Task Decimate()
        {
            try
            {
                // The cutoff is midnight at the start of the day KeepIntactDays ago. With 180
                // days, everything from that midnight onward stays untouched.
                var timeThreshold = DateTime.Now - TimeSpan.FromDays(Config.KeepIntactDays);
                timeThreshold = new DateTime(timeThreshold.Year, timeThreshold.Month, timeThreshold.Day, 0, 0, 0);
                // Each device is handled in its own try block, so one failing device is logged and
                // the rest still run.
                foreach (var device in Info.Devices)
                {
                    try
                    {
                        List<Int64> itemIds = new List<Int64>();
                        using (var connection = new MySqlConnection(ConnectionString))
                        {
                            connection.Open();
                            DateTime from = device.MaxTime;
                            //Ищем самую раннюю дату
                            using (var command = new MySqlCommand("SELECT MIN(savetime) FROM dat_signals WHERE savetime>@from and savetime<=@to and id_device=@id_device", connection))
                            {
                                command.CommandTimeout = 300;
                                command.Parameters.AddWithValue("@from", device.MaxTime);
                                command.Parameters.AddWithValue("@to", timeThreshold);
                                command.Parameters.AddWithValue("@id_device", device.Id);
                                // MIN returns DBNull when no row lies between MaxTime and the
                                // cutoff. The device is then skipped for this tick, and MaxTime is
                                // not advanced.
                                var c = command.ExecuteScalar();
                                if (c is DateTime)
                                {
                                    from = (DateTime)c;
                                }
                                else //если ни одной записи не найдено, ищем дальше
                                    continue;
                            }

                            // The first signal's time is truncated to midnight to form a one-day
                            // window. A first signal at 14:30 on day D gives the range (D 00:00,
                            // D+1 00:00].
                            from = new DateTime(from.Year, from.Month, from.Day, 0, 0, 0);
                            var to = from.AddDays(1);
                            var list = new List<DeviceDecimationData>();

                            while (true)
                            {
                                if (IsDisposed)
                                    return;

                                // Scanning stops once the window's end would pass the cutoff or
                                // the current time.
                                if (from > to || to > DateTime.Now || to > timeThreshold)
                                    break;

                                // Rows with type 65535 are excluded from merging.
                                using (var command = new MySqlCommand("SELECT id_signal, savetime,dat_signals.type FROM dat_signals WHERE savetime>@from and savetime<=@to and id_device=@id_device and dat_signals.type<65535", connection))
                                {
                                    command.CommandTimeout = 300;
                                    command.Parameters.AddWithValue("@from", from);
                                    command.Parameters.AddWithValue("@to", to);
                                    command.Parameters.AddWithValue("@id_device", device.Id);
                                    using (var reader = command.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            list.Add(new DeviceDecimationData
                                            {
                                                Id = reader.GetUInt64("id_signal"),
                                                Time = reader.GetDateTime("savetime"),
                                                Type = reader.GetInt32("type")
                                            });
                                        }
                                    }
                                    // Each empty day moves MaxTime forward, and the scan advances
                                    // one day. Only the first day that holds signals is processed
                                    // in a tick, and later days wait for following ticks.
                                    if (list.Count == 0)
                                    {
                                        device.MaxTime = to;
                                        from = to;
                                        to = to.AddDays(1);
                                        continue;
                                    }
                                    else
                                        break;
                                }
                            }
                            if (list.Count == 0)
                                continue;

                            // A day is thinned only when it holds more distinct save times than
                            // DataetsPerDay and Separate reports a split. keeps then holds the
                            // sets to process.
                            if (list.Select(d => d.Time).Distinct().Count() > Config.DataetsPerDay &&
                                DeviceDecimationData.Separate(Config.DataetsPerDay, list, out var keeps))
                            {
                                OnInfo($"Decimation: U/N={device.UN}; ({from.ToShortDateString()}-{to.ToShortDateString()}); keep={keeps.Count}...", (uint)device.UN);

                                // The measurement item ids are loaded once per device per tick,
                                // and only if some day actually needs thinning.
                                if (itemIds.Count == 0)
                                {
                                    using (var command = new MySqlCommand("select id_item from dat_measures_online where id_device=@id_device", connection))
                                    {
                                        command.Parameters.AddWithValue("@id_device", device.Id);
                                        using (var reader = command.ExecuteReader())
                                        {
                                            while (reader.Read())
                                            {
                                                itemIds.Add(reader.GetInt64("id_item"));
                                            }
                                        }
                                    }
                                }

                                long removedBytes = 0;

                                // Keep sets are processed in time order. Progress is saved after
                                // each one.
                                foreach (var keep in keeps.OrderBy(i => i.Time))
                                {
                                    bool remove = false;
                                    if (Plugins.TryGetValue(device.DeviceType, out var plugin))
                                    {
                                        // Each record's blob and compression flag are loaded
                                        // before merging. Only the first returned row is used, and
                                        // a null blob leaves Data unset.
                                        foreach (var merge in keep.All)
                                        {
                                            using (var command = new MySqlCommand("select dat_signals.value, dat_signals.archived from dat_signals where id_signal=@id_signal", connection))
                                            {
                                                command.Parameters.AddWithValue("@id_signal", merge.Id);
                                                using (var ans = command.ExecuteTable())
                                                {
                                                    foreach (DataRow row in ans.Rows)
                                                    {
                                                        var data_blob = row["value"] as byte[];
                                                        if (data_blob == null)
                                                        {
                                                            break;
                                                        }
                                                        merge.Data = data_blob;
                                                        merge.IsCompressed = row.GetCellAs<Int32>("archived") > 0;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        keep.DeviceType = device.DeviceType;

                                        List<DeviceDecimationData> replacement = null;
                                        try
                                        {
                                            // A merge exception is logged and replacement stays
                                            // null, so no rows are updated for that keep set.
                                            replacement = await plugin.MergeAsync(keep);
                                        }
                                        catch (Exception ex)
                                        {
                                            OnError(new Exception("Merge error: " + ex.Message + ", skipping."));
                                        }
                                        if (replacement != null)
                                        {
                                            foreach (var repl in replacement)
                                            {
                                                // Each replacement rewrites an existing row, found
                                                // by its Id, with the merged blob, type and
                                                // compression flag.
                                                using (var command = new MySqlCommand("update dat_signals set dat_signals.value=@value,dat_signals.type=@type,archived=@archived where id_signal=@id_signal", connection))
                                                {
                                                    command.Parameters.AddWithValue("@value", repl.Data);
                                                    command.Parameters.AddWithValue("@type", repl.Type);
                                                    command.Parameters.AddWithValue("@archived", repl.IsCompressed ? 1 : 0);
                                                    command.Parameters.AddWithValue("@id_signal", repl.Id);
                                                    command.ExecuteNonQuery();
                                                }
                                            }
                                        }
                                        remove = true;
                                        replacement = null;
                                    }
                                    else
                                    {
                                        // A device type with no plugin skips loading and merging,
                                        // but its Merge and Duplicates rows are still deleted
                                        // below.
                                        remove = true;
                                    }
                                    // Dispose can interrupt a run here, between the update and the
                                    // deletions.
                                    if (IsDisposed)
                                        return;
                                    if (remove)
                                    {
                                        foreach (var merged in keep.Merge.Concat(keep.Duplicates).OrderBy(i => i.Time))
                                        {
                                            using (var command = new MySqlCommand("delete from dat_signals where id_signal=@id_signal", connection))
                                            {
                                                command.Parameters.AddWithValue("@id_signal", merged.Id);
                                                command.ExecuteNonQuery();
                                                if (merged.Data != null)
                                                {
                                                    // The freed size counts only records whose blob was
                                                    // loaded above. Records of device types without a
                                                    // plugin add nothing.
                                                    removedBytes += merged.Data.Length;
                                                }
                                            }
                                        }

                                        // Measurement rows are deleted at the save times of merged
                                        // records only, for every item of the device. Duplicate
                                        // times are not used in this step.
                                        foreach (var mergedTime in keep.Merge.Select(m => m.Time).Distinct())
                                        {
                                            foreach (var itemId in itemIds.Distinct())
                                            {
                                                using (var command = new MySqlCommand("delete from dat_measures where id_item=@id_item and savetime=@savetime", connection))
                                                {
                                                    command.Parameters.AddWithValue("@id_item", itemId);
                                                    command.Parameters.AddWithValue("@savetime", mergedTime);
                                                    command.ExecuteNonQuery();
                                                }
                                            }
                                        }

                                        // Signal info rows go at every distinct time from both the
                                        // merged and the duplicate records.
                                        foreach (var info in keep.Merge.Concat(keep.Duplicates).OrderBy(i => i.Time).Select(i => i.Time).Distinct())
                                        {
                                            using (var command = new MySqlCommand("delete from dat_signals_info where id_device=@id_device and savetime=@savetime", connection))
                                            {
                                                command.Parameters.AddWithValue("@id_device", device.Id);
                                                command.Parameters.AddWithValue("@savetime", info);
                                                command.ExecuteNonQuery();
                                            }
                                        }
                                    }
                                    // IOLock is re-entrant for this thread, so SaveInfo can take
                                    // it again while it is already held here.
                                    lock (IOLock)
                                    {
                                        device.MaxTime = to;
                                        SaveInfo();
                                    }
                                }

                                // The byte count is turned into megabytes with three decimals. For
                                // example, 3,145,728 bytes prints as 3 MB.
                                OnInfo($"Decimation: U/N={device.UN}; ({from.ToShortDateString()}-{to.ToShortDateString()}) finished! Removed: {Math.Round(removedBytes / 1048576.0, 3)} MB", (uint)device.UN);
                            }
                            else if (to > device.MaxTime)
                            {
                                // A day at or below the limit is left unchanged but still marked
                                // as done, so the next tick moves on.
                                device.MaxTime = to;
                                SaveInfo();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        OnError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                OnError(ex);
            }
        }
        /// <summary>
        /// IO lock
        /// </summary>
        public object IOLock { get; } = new object();

        /// <summary>
        /// Save info to XML
        /// </summary>
        private void SaveInfo()
        {
            lock (IOLock)
            {
                try
                {
                    // A failed save is logged but not rethrown. The in-memory progress then stays
                    // ahead of the file until the next successful save.
                    Info.Save(InfoPath);
                }
                catch (Exception ex)
                {
                    OnError(ex);
                }
            }
        }
        /// <summary>
        /// Get DecimationInfo
        /// </summary>
        public DecimationInfo Info { get; }
        /// <summary>
        /// Get/set connection string
        /// </summary>
        public string ConnectionString { get; set; }
        /// <summary>
        /// Throw info to log
        /// </summary>
        public virtual void OnInfo(string info, uint? deviceKey = null)
        {
            // If ServerLog.Instance is null, the message is dropped. deviceKey is the device's
            // unique number, or null for general messages.
            ServerLog.Instance?.Write(info, ServerLogType.DataDecimation, ServerLogGroup.Message, deviceKey);
        }
        /// <summary>
        /// Throw error to log
        /// </summary>
        public virtual void OnError(Exception exc)
        {
            ServerLog.Instance?.Write("Decimation: " + exc.ToString(), ServerLogType.DataDecimation, ServerLogGroup.Error);
        }

        /// <summary>
        /// Checked between steps in Decimate and in TryRestart, so a disposed instance stops at its
        /// next check and does not rearm the timer.
        /// </summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Dispose decimation
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The flag is set before the timer is touched so that a run in progress sees it at
                // its next check. The timer is disposed under lock(Timer) to keep it serialized
                // with TryRestart.
                this.IsDisposed = true;
                this.Timer.Elapsed -= Timer_Elapsed;
                lock (Timer)
                {
                    Timer.Dispose();
                }                
            }
            catch
            {

            }
        }
    }
}
