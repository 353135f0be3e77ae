/*
 * Copies a device's data from a separate remote MySQL database into the local store, then runs the
 * local diagnostic pipeline on it. ReadFrom is the entry point: it opens one connection and
 * resolves the remote device id from the unique number. It then either replays up to 100 new
 * archived datasets in time order or, for devices without Avg registers, makes a single pass over
 * online values. Each pass goes through PostProcessDevice, which fills the registers via
 * FillDevice and hands them to the ComplexReader diagnostics. The item index is cached in a static
 * dictionary shared by all instances, and the health check at the end is serialised on a static
 * lock.
 */
using JalvaRel.Data;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using JetBrains.Annotations;
using JalvaRel.Server.PostProcessors;
using MySql.Data.MySqlClient;
using netExtensionLib.Sql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace JalvaRel.Server.DB
{
    public class DatabaseReaderTools
    {
        /// <summary>
        /// Shared by every instance; ReadFrom holds it only while deciding whether to log a
        /// Disconnected or Ok message for the device.
        /// </summary>
        public static object StaticLock { get; } = new object();

        public ComplexReader SourceReader { get; }
        public DeviceInfo Device { get; }
        public string ConnectionString { get; }
        public long RemoteDeviceUN { get; }
        /// <summary>
        /// Set by ReadFrom from the remote dat_device row; every other query here filters on it, so
        /// they give meaningful results only after that lookup.
        /// </summary>
        public long RemoteDeviceId { get; private set; }
        /// <summary>
        /// Maps server/port/database/remote device id to (id_item, addr) pairs; FillDevice adds a
        /// key once, and nothing in this class removes or refreshes an entry.
        /// </summary>
        public static ConcurrentDictionary<string, List<KeyValuePair<uint, uint>>> RemoteDeviceItemIndex { get; } =
            new ConcurrentDictionary<string, List<KeyValuePair<uint, uint>>>();

        public DatabaseReaderTools(DeviceInfo device, ComplexReader sourceReader, string connectionString, uint remoteDeviceUN)
        {
            RemoteDeviceUN = remoteDeviceUN;
            ConnectionString = connectionString;
            SourceReader = sourceReader;
            Device = device;
        }

        /// <summary>
        /// Puts every register into an unread state (NaN value, no change flag, no custom
        /// timestamp, not faulted or invalid, state -1), so values from a previous pass cannot
        /// carry into the next.
        /// </summary>
        static void ResetDevice([NotNull] DeviceInfo device)
        {
            foreach (var register in device.Registers)
            {
                register.Value = double.NaN;
                register.HasChanges = false;
                register.CustomTimestamp = null;
                register.Faulted = false;
                register.Invalid = false;
                register.State = -1;
            }
        }

        /// <summary>
        /// Returns true as soon as one dat_signals_time row for the remote device is newer than
        /// time; any exception, including a failed query, yields false, which ReadFrom treats as no
        /// new data.
        /// </summary>
        bool HasNewDatasets(MySqlConnection connection, DateTime time)
        {
            try
            {
                using (var comm = new MySqlCommand(@"select savetime from dat_signals_time where id_device=@id_device and savetime>@savetime limit 1", connection))
                {
                    comm.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                    comm.Parameters.AddWithValue("@savetime", time);
                    using (var reader = comm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads online values for registers without pending changes, with duplicate addresses
        /// removed; for example, registers at 5, 5 and 7 produce "in (5, 7)". With no such register
        /// the string is empty and an empty list returns without running a query. The numeric
        /// addresses are inlined into the SQL, while the device id stays a parameter.
        /// </summary>
        [NotNull]
        List<(uint Address, double Value, DateTime Time)> GetCurrentValues(DeviceInfo device, MySqlConnection connection)
        {
            var values = new List<(uint Address, double Value, DateTime Time)>();

            string s = string.Join(", ", device.Registers.Where(r => !r.HasChanges).Select(r => r.Address).Distinct());
            if (!s.Any()) { return values; }
            const string command = @"SELECT  dat_measures_online.id_item,  dat_measures_online.savetime,  dat_measures_online.value,  dat_measures_online.state,  dat_item.addr " +
                                   @" FROM dat_measures_online  " +
                                   @" INNER JOIN dat_item ON dat_measures_online.id_item = dat_item.id_item" +
                                   @" WHERE dat_measures_online.id_device=@id_device";
            using (var comm = new MySqlCommand(string.Format("{0} and dat_item.addr in ({1})", command, s), connection))
            {
                comm.CommandTimeout *= 2;
                comm.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                using (var reader = comm.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var addr = reader.GetUInt32("addr");
                        var value = reader.GetDouble("value");
                        var time = reader.GetDateTime("savetime");
                        values.Add((addr, value, time));
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Supplies the server/port/database part of the index key, so the same remote device id on
        /// different databases gets separate cache entries.
        /// </summary>
        static string GetConnectionKey(MySqlConnection connection)
        {
            var builder = new MySqlConnectionStringBuilder(connection.ConnectionString);
            return $"{builder.Server}/{builder.Port}/{builder.Database}";
        }

        /// <summary>
        /// Cuts the list into consecutive chunks of maxCount items, keeping order, with the
        /// remainder in the last chunk; for example, 23 items at 10 give 10, 10 and 3, and empty
        /// input gives no chunks. With maxCount at zero or below, each item becomes its own chunk,
        /// because the count check fails after every add.
        /// </summary>
        public static List<List<KeyValuePair<uint, uint>>> Split(List<KeyValuePair<uint, uint>> addresses, int maxCount = 10)
        {
            var lists = new List<List<KeyValuePair<uint, uint>>>();
            var cache = new List<KeyValuePair<uint, uint>>();
            foreach (var item in addresses)
            {
                cache.Add(item);
                if (cache.Count < maxCount) continue;
                // Copies the chunk before clearing it, because the cache list is reused for the
                // next chunk.
                lists.Add(cache.ToList());
                cache.Clear();
            }
            if (cache.Count > 0) lists.Add(cache.ToList());
            return lists;
        }

        /// <summary>
        /// Resets the device and loads values in two stages, returning the newest online savetime
        /// matched, or DateTime.MinValue if none was. When archive reading is allowed, the archived
        /// value of each indexed item at exactly savetime is written to matching non-Total
        /// registers. After that, online values overwrite registers that are neither Total nor Avg.
        /// </summary>
        [NotNull]
        DateTime FillDevice(
            [NotNull] DeviceInfo device,
            [NotNull] MySqlConnection connection,
            DateTime savetime,
            bool allowReadArchiveData)
        {
            // MonitorTime uses the local clock, not the remote savetime.
            ResetDevice(device); device.MonitorTime = DateTime.Now;
            var key = $"{GetConnectionKey(connection)}/{RemoteDeviceId}";
            // On a cache miss the item list is loaded from the remote item table, joined through
            // the device's root group; if two callers race on the same key, TryAdd keeps whichever
            // list was stored first.
            if (!RemoteDeviceItemIndex.TryGetValue(key, out var itemIds))
            {
                itemIds = new List<KeyValuePair<uint, uint>>();
                const string command = @"select id_item,addr from dat_item " +
                                       @" INNER JOIN dic_group ON fn_GetRootGroup(dat_item.id_group) = dic_group.id_group " +
                                       @" INNER JOIN dat_device_group ON dic_group.id_group = dat_device_group.id_group" +
                                       @" where dat_device_group.id_device = @id_device";
                using (var getIds = new MySqlCommand(command, connection))
                {
                    getIds.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                    using (var reader = getIds.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            itemIds.Add(new KeyValuePair<uint, uint>(reader.GetUInt32("id_item"), (uint)reader.GetInt32("addr")));
                        }
                    }
                }

                RemoteDeviceItemIndex.TryAdd(key, itemIds);
            }

            if (allowReadArchiveData && itemIds.Count > 0)
            {
                var buffer = new List<KeyValuePair<uint, float>>();
                // Item ids are queried ten at a time and inlined into the IN clause, while
                // savetime stays a parameter; for example, 23 ids need three queries.
                foreach (var listCache in Split(itemIds, 10))
                {
                    string command = @"SELECT dat_measures.id_item, dat_measures.value " +
                                           @" FROM dat_measures" +
                                           @" WHERE id_item IN(" + string.Join(",", listCache.Select(a => a.Key)) + ")" +
                                           @" AND savetime=@savetime";
                    using (var getValues = new MySqlCommand(command, connection))
                    {
                        getValues.Parameters.AddWithValue("@savetime", savetime);
                        getValues.CommandTimeout *= 2;
                        using (var reader = getValues.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                buffer.Add(new KeyValuePair<uint, float>(reader.GetUInt32("id_item"), reader.GetFloat("value")));
                            }
                        }
                    }
                }

                // Each archived reading is mapped from id_item to addr through the index, then
                // from addr to register; if several items share an address, each writes in turn
                // and the last one read wins.
                foreach (var readingsData in
                    from reading in buffer
                    join item in itemIds on reading.Key equals item.Key
                    join item2 in device.Registers on item.Value equals item2.Address
                    where !item2.HasChanges && item2.GroupType != GroupType.Total
                    select new
                    {
                        reading,
                        item,
                        Register = item2
                    })
                {
                    readingsData.Register.CustomTimestamp = savetime;
                    readingsData.Register.Value = readingsData.reading.Value;
                }
            }

            // Stays DateTime.MinValue when no online row matches, which tells PostProcessDevice to
            // keep its own remoteTime.
            var max = DateTime.MinValue;
            if (device.Registers.Any(r => !r.HasChanges))
            {
                foreach (var readingsData in
                    from reading in GetCurrentValues(device, connection)
                    join item in device.Registers.Where(r => !r.HasChanges) on reading.Address equals item.Address
                    where !item.HasChanges && item.GroupType != GroupType.Total && item.GroupType != GroupType.Avg
                    select new {
                        reading,
                        item
                    })
                {
                    var readingsGroup = readingsData;
                    if (readingsGroup.reading.Time > max) max = readingsGroup.reading.Time;
                    // In archive mode, online values take the dataset time so they share a
                    // timestamp with the archived ones; otherwise they keep their own row time.
                    if (allowReadArchiveData)
                    {
                        readingsGroup.item.CustomTimestamp = savetime;
                    }
                    else
                    {
                        readingsGroup.item.CustomTimestamp = readingsGroup.reading.Time;
                    }

                    readingsGroup.item.Value = readingsGroup.reading.Value;
                }
            }

            return max;
        }

        /// <summary>
        /// Set to true right after ReadFrom opens the connection; nothing here sets it back to
        /// false.
        /// </summary>
        public bool ConnectionSuccessful { get; private set; }

        /// <summary>
        /// Copies each dat_signals_info channel recorded at time for the remote device into local
        /// signal info under the local device id, passing 0 as the last argument; any failure is
        /// swallowed so the dataset transfer continues.
        /// </summary>
        void MoveSignalInfo(DateTime time, MySqlConnection connection)
        {
            try
            {
                using (var comm = new MySqlCommand(@"select * from dat_signals_info where id_device=@id_device and savetime=@savetime", connection))
                {
                    comm.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                    comm.Parameters.AddWithValue("@savetime", time);
                    using (var reader = comm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            SqlCommands.InsertDatSignalInfo(Device.Id, time, reader.GetUInt16("channel"), 0);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only datasets strictly newer than readFrom are handled. A missing remote device throws
        /// before any data moves. maxProcessedTime starts at readFrom and only moves forward; at
        /// the end it decides the device's connection state.
        /// </summary>
        public void ReadFrom(DateTime readFrom)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                var maxProcessedTime = readFrom;
                connection.Open(); ConnectionSuccessful = true;
                using (var getId = new MySqlCommand(@"select id_device from dat_device where unique_number=@unique_number limit 1", connection))
                {
                    getId.Parameters.AddWithValue("@unique_number", RemoteDeviceUN);
                    if (getId.ExecuteScalar() is IConvertible item)
                    {
                        RemoteDeviceId = item.ToInt64(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        throw new Exception("Can't find device by unique number!");
                    }

                    // A device without any Avg register counts as no-diagnostic: it skips archived
                    // datasets and gets one online pass stamped with the current time.
                    bool noDiagnostic = !Device.Registers.Any(r => r.GroupType == GroupType.Avg);

                    var monitoring = Device.Registers.Where(r => !r.IsDiagnostic && r.IsMonitoring).ToList();
                    var others = Device.Registers.Where(r => !r.IsDiagnostic && !r.IsMonitoring).ToList();
                    // HasNewDatasets checks for a single row before the distinct query over
                    // dat_signals runs.
                    if (!noDiagnostic && HasNewDatasets(connection, readFrom))
                    {

                        var times = new List<DateTime>();
                        // Takes at most the 100 oldest new savetimes; a longer backlog is only
                        // worked through if later calls pass a later readFrom.
                        using (var comm = new MySqlCommand(@"select distinct(savetime) from dat_signals where id_device=@id_device and savetime>@savetime order by savetime limit 100", connection))
                        {
                            comm.CommandTimeout = 180;
                            comm.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                            comm.Parameters.AddWithValue("@savetime", readFrom);
                            using (var reader = comm.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    times.Add(reader.GetDateTime(0));
                                }
                            }
                        }

                        if (times.Count > 0)
                        {
                            ServerLog.Instance.Write($"Start transferring {times.Count} dataset(s). Device U/N: {Device.UniqueId}", ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);
                        }

                        foreach (var time in times.OrderBy(t => t))
                        {
                            var dataBlockRange = new DataBlockRange();
                            bool intervalExist = false;
                            using (var comm = new MySqlCommand(@"select * from dat_signals where id_device=@id_device and savetime=@savetime order by id_signal", connection))
                            {
                                comm.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                                comm.Parameters.AddWithValue("@savetime", time);
                                using (var dataTable = new DataTable())
                                {
                                    dataTable.Load(comm);
                                    // Each row is saved locally through SaveSignal; a false result
                                    // throws and abandons the remaining rows and datasets.
                                    foreach (var dataSignal in dataTable.Rows.OfType<DataRow>())
                                    {
                                        var sourceDateTime = dataSignal.GetCellAs<DateTime>("savetime");
                                        var binaryData = dataSignal["value"] as byte[];
                                        var type = dataSignal.GetCellAs<int>("type");
                                        var archived = dataSignal.GetCellAs<int>("archived");
                                        if (SqlCommands.SaveSignal(Device.Id, sourceDateTime, sourceDateTime, type, archived, binaryData, false))
                                        {
                                            dataBlockRange.Blocks.Add(new F73Block {
                                                Type = type,
                                                Data = binaryData,
                                                Archived = archived > 0
                                            });
                                            // Blocks with type ushort.MaxValue or above still join
                                            // the block range, but they neither update the last
                                            // signal time nor mark the dataset as an interval.
                                            if (type < ushort.MaxValue)
                                            {
                                                SqlCommands.AppendLastSignalTime(Device.Id, sourceDateTime);
                                            }
                                            // Runs once for every successfully saved row of the
                                            // dataset.
                                            MoveSignalInfo(time, connection);
                                            if (type < ushort.MaxValue)
                                            {
                                                intervalExist = true;
                                            }
                                        }
                                        else
                                        {
                                            throw new Exception("Signal block transfer error");
                                        }
                                    }
                                }
                            }
                            // A dataset whose rows are all at or above ushort.MaxValue is saved
                            // but not post-processed. The block cache is set only when a default
                            // handler matches the device type, and it is cleared after the pass so
                            // the next dataset starts without it.
                            if (intervalExist)
                            {
                                if (dataBlockRange.Blocks.Count > 0
                                    && DefaultHandlers.Items.Values.Any(v => v.Type == Device.Type))
                                {
                                    var intervals = DataBlockRangeCollection.ConvertDataBlocks(dataBlockRange, Device.Type);
                                    F73PostProcessor.SetBlockCache(Device, intervals);
                                }
                                maxProcessedTime = PostProcessDevice(connection, maxProcessedTime, monitoring, others, time, true);
                                F73PostProcessor.ClearBlockCache(Device);
                            }
                        }

                        // Sensor types are copied once per call, after all datasets, and only when
                        // at least one dataset time was found.
                        if (times.Count > 0)
                        {
                            MoveSensorTypes(connection);
                        }

                        if (times.Count > 0)
                        {
                            ServerLog.Instance.Write($"Transferring {times.Count} dataset(s) finished. Device U/N: {Device.UniqueId}", ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);
                        }
                    }
                    else if(noDiagnostic)
                    {
                        // no-diagnostic
                        maxProcessedTime = PostProcessDevice(connection, maxProcessedTime, monitoring, others, DateTime.Now, false);
                    }
                }

                lock (StaticLock)
                {
                    // Math.Abs means a time more than 4 hours ahead also counts as disconnected.
                    // For example, readFrom at 10:00 with no new datasets and the clock at 15:00
                    // gives 5 hours and a Disconnected message.
                    if (Math.Abs((DateTime.Now - maxProcessedTime).TotalHours) > 4)
                    {
                        DeviceErrorService.AppendMessage(Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
                    }
                    else if (DeviceErrorService.IsLastStateMatches(Device.Id, DeviceErrorServiceMessageType.Disconnected))
                    {
                        DeviceErrorService.AppendMessage(Device.Id, DeviceErrorServiceMessageType.Ok, DateTime.Now);
                    }
                }
            }
        }

        /// <summary>
        /// Runs one diagnostic pass and returns the later of maxProcessedTime and the pass time. In
        /// online mode, when FillDevice found rows, the pass time becomes their newest savetime;
        /// for example, remoteTime now with the newest row at 09:58 gives a pass at 09:58. Min/max
        /// processing runs on every register before diagnostics, and the register post-processors
        /// run after them.
        /// </summary>
        DateTime PostProcessDevice(
            MySqlConnection connection,
            DateTime maxProcessedTime,
            List<ItemData> monitoring,
            List<ItemData> others,
            DateTime remoteTime,
            bool allowReadArchiveData)
        {
            Device.Savetime = remoteTime;
            ResetDevice(Device);
            var maxTime = FillDevice(Device, connection, remoteTime, allowReadArchiveData);
            if (maxTime > DateTime.MinValue && !allowReadArchiveData)
            {
                remoteTime = maxTime;
                Device.Savetime = maxTime;
            }

            foreach (var register in Device.Registers)
            {
                register.ProcessMinMax();
            }
            // Passes the first BaseItemProcessor among the reader's post-processors to
            // StartDiagnostic, or null when there is none.
            var bullet = SourceReader.RegisterPostProcessors.OfType<BaseItemProcessor>().FirstOrDefault();
            SourceReader.StartDiagnostic(
                new ExecutionState {
                    GotResult = true,
                    IsResultNew = true,
                    Time = remoteTime
                },
                monitoring,
                others,
                false, bullet);
            SourceReader.ApplyRegisterPostProcessors();

            if (remoteTime > maxProcessedTime)
            {
                maxProcessedTime = remoteTime;
            }

            return maxProcessedTime;
        }

        /// <summary>
        /// Builds a channel-to-sensor-type map from the remote dat_device_sensor rows, keeping the
        /// first row for a repeated channel, and writes it to the local device only when it is
        /// non-empty; errors are swallowed so they cannot fail the transfer.
        /// </summary>
        void MoveSensorTypes(MySqlConnection connection)
        {
            try
            {
                var sensors = new Dictionary<int, PrivilixConstants.StatSensorType>();
                using (var comm = new MySqlCommand(@"select * from dat_device_sensor where id_device=@id_device", connection))
                {
                    comm.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                    using (var reader = comm.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var channel = reader.GetInt32("channel");
                            if (!sensors.ContainsKey(channel))
                            {
                                sensors.Add(channel, (PrivilixConstants.StatSensorType)reader.GetInt32("sensor_type"));
                            }
                        }
                    }
                }
                if (sensors.Count > 0)
                {
                    SqlCommands.UpdateSensorTable(Device.Id, sensors);
                }
            }
            catch
            {
            }
        }
    }
}
