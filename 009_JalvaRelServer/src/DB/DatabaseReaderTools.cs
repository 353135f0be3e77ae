/*
 * Copies one device's measurement datasets from a remote MySQL database into local storage and
 * refreshes that device's register values. ReadFrom opens a connection and resolves the remote
 * device id from the unique number. It then lists up to 100 newer savetimes and passes each stored
 * signal block to SqlCommands.SaveSignal. For each savetime whose blocks carried register data, it
 * resets the registers, fills them through FillDevice, and runs the reader's diagnostic and
 * post-processing steps. FillDevice reads archived values in batches made by Split, then online
 * values, using an item-to-address map cached per database and device in a static dictionary
 * shared by all instances. Under a static lock, the newest transferred time decides the connection
 * state reported to DeviceErrorService.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Globalization;
using System.Linq;
using JalvaRel.IO.Core;
using MySql.Data.MySqlClient;
using netExtensionLib.Sql;

namespace JalvaRel.Server.DB
{
    public class DatabaseReaderTools
    {
        /// <summary>
        /// Shared by all instances so that the check-then-append of device state messages at the
        /// end of ReadFrom does not interleave between readers.
        /// </summary>
        public static object StaticLock { get; } = new object();
        public ComplexReader SourceReader { get; }
        public DeviceInfo Device { get; }

        // ReSharper disable once FieldCanBeMadeReadOnly.Global
        public static ConcurrentDictionary<string, List<KeyValuePair<uint, uint>>> RemoteDeviceItemIndex { get; }
            = new ConcurrentDictionary<string, List<KeyValuePair<uint, uint>>>();

        /// <summary>
        /// Only stores its inputs; no connection is opened until ReadFrom, and remoteDeviceUN is
        /// the unique number used there to look up the remote id.
        /// </summary>
        public DatabaseReaderTools(DeviceInfo device, ComplexReader sourceReader, string connectionString,
                                   uint remoteDeviceUN)
        {
            RemoteDeviceUN = remoteDeviceUN;
            ConnectionString = connectionString;
            SourceReader = sourceReader;
            Device = device;
        }
        public string ConnectionString { get; }
        public long RemoteDeviceUN { get; }
        /// <summary>
        /// Set by ReadFrom from dat_device; every query helper binds it, so they only give
        /// meaningful results after that lookup.
        /// </summary>
        public long RemoteDeviceId { get; private set; }
        /// <summary>
        /// Puts every register into an unread state: NaN value, no timestamp, State -1, flags
        /// cleared. Clearing HasChanges matters because FillDevice and GetCurrentValues only fill
        /// registers whose HasChanges is false.
        /// </summary>
        private static void ResetDevice(DeviceInfo device)
        {
            foreach (var reg in device.Registers)
            {
                reg.Value = double.NaN;
                reg.HasChanges = false;
                reg.CustomTimestamp = null;
                reg.Faulted = false;
                reg.Invalid = false;
                reg.State = -1;
            }
        }
        /// <summary>
        /// Returns true as soon as dat_signals_time holds one row for the device with a later
        /// savetime; limit 1 keeps the probe to one row. Any exception, including a broken
        /// connection, becomes false, and ReadFrom then skips the transfer.
        /// </summary>
        private bool HasNewDatasets(MySqlConnection connection, DateTime time)
        {
            try
            {
                using (var com = new MySqlCommand(
                                  "select savetime from dat_signals_time where id_device=@id_device and savetime>@savetime limit 1", connection))
                {
                    com.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                    com.Parameters.AddWithValue("@savetime", time);
                    using (var reader = com.ExecuteReader())
                        while (reader.Read())
                            return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reads the latest online value for each distinct address of registers whose HasChanges is
        /// false, and keys results by address even though the local is named idItem.
        /// </summary>
        private List<KeyValuePair<uint, double>> GetCurrentValues(DeviceInfo device, MySqlConnection connection)
        {
            var result = new List<KeyValuePair<uint, double>>();
            
            var addresses = device.Registers.Where(r => !r.HasChanges)
                                          .Select(r => r.Address).Distinct().ToList();
            // One placeholder per address, e.g. three addresses give "@addr0, @addr1, @addr2", so
            // the values are bound as parameters instead of spliced into the SQL.
            var types = string.Join(", ", addresses.Select((address, index) => $"@addr{index}"));

            // With no addresses the joined string is empty and "in ()" would be invalid SQL, so
            // the query is skipped and an empty list returned.
            if (!types.Any())
                return result;

            const string q = @"SELECT  dat_measures_online.id_item,  dat_measures_online.savetime,  dat_measures_online.value,  dat_measures_online.state,  dat_item.addr  FROM dat_measures_online  INNER JOIN dat_item ON dat_measures_online.id_item = dat_item.id_item WHERE dat_measures_online.id_device=@id_device";
            using (var com = new MySqlCommand($"{q} and dat_item.addr in ({types})", connection))
            {
                com.CommandTimeout *= 2;
                com.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                for (var i = 0; i < addresses.Count; i++)
                    com.Parameters.AddWithValue($"@addr{i}", addresses[i]);
                using (var reader = com.ExecuteReader())
                    while (reader.Read())
                    {
                        var idItem = reader.GetUInt32("addr");
                        var value = reader.GetDouble("value");
                        result.Add(new KeyValuePair<uint, double>(idItem, value));
                    }
            }
            return result;
        }

        /// <summary>
        /// Identifies the target database as server/port/database, ignoring credentials, so cached
        /// item maps from different databases do not collide.
        /// </summary>
        private static string GetConnectionKey(MySqlConnection connection)
        {
            var bulder = new MySqlConnectionStringBuilder(connection.ConnectionString);
            return $"{bulder.Server}/{bulder.Port}/{bulder.Database}";
        }

        /// <summary>
        /// Cuts the list, in order, into chunks of at most maxCount; e.g. 23 pairs with the default
        /// 10 give chunks of 10, 10 and 3. Empty input gives an empty result, and a maxCount of
        /// zero or less gives chunks of one.
        /// </summary>
        public static List<List<KeyValuePair<uint, uint>>> Split(List<KeyValuePair<uint, uint>> addresses, int maxCount = 10)
        {
            var result = new List<List<KeyValuePair<uint, uint>>>();
            var buffer = new List<KeyValuePair<uint, uint>>();

            void Proc()
            {
                // The buffer is copied before it is cleared; adding the buffer itself would leave
                // every chunk referring to the same emptied list.
                result.Add(buffer.ToList());
                buffer.Clear();
            }

            foreach (var pair in addresses)
            {
                buffer.Add(pair);
                if (buffer.Count >= maxCount)
                    Proc();
            }

            if (buffer.Count > 0)
                Proc();

            return result;
        }

        /// <summary>
        /// Resets the registers, then sets Value and CustomTimestamp from dat_measures rows at
        /// savetime, then from online values for registers whose HasChanges is false. Diagnostic
        /// registers are skipped in both passes, Archive registers only in the online pass.
        /// </summary>
        private void FillDevice(DeviceInfo device, MySqlConnection connection, DateTime savetime)
        {
            ResetDevice(device);
            var cachedItemsKey = $"{GetConnectionKey(connection)}/{RemoteDeviceId}";
            // On a cache miss, loads the id_item-to-addr pairs of items whose root group is linked
            // to the device. TryAdd keeps the first map stored if another thread got there first,
            // while this call still uses the map it loaded.
            if (!RemoteDeviceItemIndex.TryGetValue(cachedItemsKey, out var deviceKeyIndexMap))
            {
                deviceKeyIndexMap = new List<KeyValuePair<uint, uint>>();
                using (var com = new MySqlCommand(
                    "select id_item,addr from dat_item  INNER JOIN dic_group ON fn_GetRootGroup(dat_item.id_group) = dic_group.id_group INNER JOIN dat_device_group ON dic_group.id_group = dat_device_group.id_group where dat_device_group.id_device = @id_device", connection))
                {
                    com.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                    using (var reader = com.ExecuteReader())
                        while (reader.Read())
                        {
                            // Key is id_item and Value the register address; the joins below
                            // depend on that order.
                            deviceKeyIndexMap.Add(new KeyValuePair<uint, uint>(reader.GetUInt32("id_item"), (uint)reader.GetInt32("addr")));
                        }
                }
                RemoteDeviceItemIndex.TryAdd(cachedItemsKey, deviceKeyIndexMap);
            }
            if (deviceKeyIndexMap.Count > 0)
            {
                var data = new List<KeyValuePair<uint, float>>();
                // Ids are queried in batches of 10 to keep each IN list short; e.g. 25 items take
                // three queries.
                foreach (var maps in Split(deviceKeyIndexMap).ToArray())
                {
                    var ids = maps.Select(a => a.Key).ToList();
                    using (var com = new MySqlCommand("SELECT dat_measures.id_item, dat_measures.value FROM dat_measures WHERE id_item IN(" +
                                   string.Join(",", ids.Select((id, index) => $"@id{index}")) +
                                   ") AND savetime=@savetime", connection))
                    {
                        com.Parameters.AddWithValue("@savetime", savetime);
                        for (var i = 0; i < ids.Count; i++)
                            com.Parameters.AddWithValue($"@id{i}", ids[i]);
                        com.CommandTimeout *= 2;
                        using (var reader = com.ExecuteReader())
                            while (reader.Read())
                            {
                                data.Add(new KeyValuePair<uint, float>(reader.GetUInt32("id_item"), reader.GetFloat("value")));
                            }
                    }
                }

                // Joins readings to the map by id_item and the map to registers by address, so one
                // reading updates every register sharing that address.
                foreach (var item in data.Join(deviceKeyIndexMap, a => a.Key, b => b.Key, (a, b) => new { a, b }).Join(device.Registers, a => a.b.Value, c => c.Address, (a, c) => new { a, c })
                    .Where(a => !a.c.HasChanges && a.c.GroupType != GroupType.Diagnostic).Select(a => new { Reading = a.a.a, Index = a.a.b, Register = a.c }))
                {
                    item.Register.CustomTimestamp = savetime;
                    item.Register.Value = item.Reading.Value;
                }
            }

            // The online query only runs when at least one register still has HasChanges false.
            if (device.Registers.Any(r => !r.HasChanges))
            {
                foreach (var item in GetCurrentValues(device, connection)
                    .Join(device.Registers.Where(r => !r.HasChanges), a => a.Key, b => b.Address, (a, b) => new { a, b })
                    .Where(a => !a.b.HasChanges && a.b.GroupType != GroupType.Diagnostic && a.b.GroupType != GroupType.Archive)
                    .Select(a => new { a.a, a.b }))
                {
                    // Online values are stamped with the dataset's savetime, not with the savetime
                    // column of dat_measures_online.
                    item.b.CustomTimestamp = savetime;
                    item.b.Value = item.a.Value;
                }
            }
        }

        /// <summary>
        /// Set to true right after the connection opens in ReadFrom; nothing in this class sets it
        /// back to false.
        /// </summary>
        public bool ConnectionSuccessful { get; private set; }

        /// <summary>
        /// For each dat_signals_info row of the device at time, records its channel locally under
        /// Device.Id with a final argument of 0. Errors are swallowed, so a failure here does not
        /// stop the signal transfer.
        /// </summary>
        private void MoveSignalInfo(DateTime time, MySqlConnection connection)
        {
            try
            {
                using (var com = new MySqlCommand(
                                  "select * from dat_signals_info where id_device=@id_device and savetime=@savetime", connection))
                {
                    com.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                    com.Parameters.AddWithValue("@savetime", time);
                    using (var reader = com.ExecuteReader())
                        while (reader.Read())
                        {
                            SqlCommands.InsertDatSignalInfo(Device.Id, time, reader.GetUInt16("channel"), 0);
                        }
                }
            }
            catch { }
        }

        /// <summary>
        /// Transfers up to 100 datasets newer than readFrom, in time order. Throws when the unique
        /// number matches no device or a signal block fails to save; blocks saved before the
        /// failure stay saved.
        /// </summary>
        public void ReadFrom(DateTime readFrom)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                // Starts at readFrom and only advances for dates that carried register data, so it
                // marks the newest data seen for the disconnect check.
                var maxDate = readFrom;
                connection.Open();
                ConnectionSuccessful = true;
                using (var com = new MySqlCommand("select id_device from dat_device where unique_number=@unique_number limit 1", connection))
                {
                    com.Parameters.AddWithValue("@unique_number", RemoteDeviceUN);
                    // ExecuteScalar yields null when no row matches, and null fails the
                    // IConvertible pattern, so the exception is thrown.
                    if (com.ExecuteScalar() is IConvertible i)
                        RemoteDeviceId = i.ToInt64(CultureInfo.InvariantCulture);
                    else
                        throw new Exception("Can't find device by unique number!");

                    if (HasNewDatasets(connection, readFrom))
                    {
                        var monRegisters = Device.Registers.Where(r => !r.IsDiagnostic && r.IsMonitoring).ToList();
                        var diagRegisters = Device.Registers.Where(r => !r.IsDiagnostic && !r.IsMonitoring).ToList();

                        // At most 100 savetimes are read per call; later ones are left for a call
                        // with a later readFrom.
                        var dates = new List<DateTime>();
                        using (var com2 =
                            new MySqlCommand("select distinct(savetime) from dat_signals where id_device=@id_device and savetime>@savetime order by savetime limit 100", connection))
                        {
                            com2.CommandTimeout = 180;
                            com2.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                            com2.Parameters.AddWithValue("@savetime", readFrom);
                            using (var reader = com2.ExecuteReader())
                                while (reader.Read())
                                {
                                    dates.Add(reader.GetDateTime(0));
                                }
                        }

                        const string signalColumn = "value";

                        if (dates.Count > 0)
                            ServerLog.Instance.Write($"Start transferring {dates.Count} dataset(s).", ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);

                        foreach (var date in dates.OrderBy(t => t))
                        {
                            // Becomes true once a saved row has a type below 65535; rows of type
                            // 65535 and above are saved but do not trigger a register refresh.
                            bool registerDataTransfered = false;
                            using (var com2 = new MySqlCommand("select * from dat_signals where id_device=@id_device and savetime=@savetime order by id_signal", connection))
                            {
                                com2.Parameters.AddWithValue("@id_device", RemoteDeviceId);
                                com2.Parameters.AddWithValue("@savetime", date);
                                using (var table = new System.Data.DataTable())
                                {
                                    table.Load(com2);
                                    foreach (var r in table.Rows.OfType<System.Data.DataRow>())
                                    {
                                        var time = r.GetCellAs<DateTime>("savetime");
                                        var data = r[signalColumn] as byte[];
                                        var type = r.GetCellAs<int>("type");
                                        var arch = r.GetCellAs<int>("archived");

                                        // A false result raises an exception that ends the whole
                                        // ReadFrom. MoveSignalInfo runs once per saved row, so a
                                        // date with several rows copies its signal info once per
                                        // row.
                                        if (SqlCommands.SaveSignal(Device.Id, time, time, type, arch, data, false))
                                        {
                                            SqlCommands.AppendLastSignalTime(Device.Id, time);
                                            MoveSignalInfo(date, connection);
                                            if (type < 65535)
                                                registerDataTransfered = true;
                                        }
                                        else
                                        {
                                            throw new Exception("Signal block transfer error");
                                        }
                                    }
                                }
                            }

                            if (registerDataTransfered)
                            {
                                // -- Выполнен перенос сигнала в почти реальном времени --
                                Device.Savetime = date;
                                // Refresh order: clear registers, fill them from this dataset, run
                                // diagnostics with a result marked new at date, then apply
                                // post-processors.
                                ResetDevice(Device);
                                FillDevice(Device, connection, date);
                                // Passes the first BaseItemProcessor among the post-processors, or
                                // null when there is none.
                                SourceReader.StartDiagnostic(new ExecutionState { GotResult = true, IsResultNew = true, Time = date }, monRegisters, diagRegisters, false, SourceReader.RegisterPostProcessors
                                        .OfType<JalvaRel.Server.PostProcessors.BaseItemProcessor>().FirstOrDefault());
                                SourceReader.ApplyRegisterPostProcessors(false);
                                if (date > maxDate) maxDate = date;
                            }
                        }

                        if (dates.Count > 0) ServerLog.Instance.Write($"Transferring {dates.Count} dataset(s) finished.", ServerLogType.DataRead, ServerLogGroup.Message, Device.UniqueId);
                    }
                }
                lock (StaticLock)
                {
                    // Math.Abs makes this fire for times more than 4 hours either side of now;
                    // e.g. readFrom 6 hours ago with no new register data appends Disconnected on
                    // every such call.
                    if (Math.Abs((DateTime.Now - maxDate).TotalHours) > 4)
                    {
                        DeviceErrorService.AppendMessage(Device.Id, DeviceErrorServiceMessageType.Disconnected, DateTime.Now);
                        return;
                    }
                    else
                    {
                        // Ok is appended only when the last state was Disconnected, so a connected
                        // device does not log repeated Ok messages.
                        if (DeviceErrorService.IsLastStateMatches(Device.Id, DeviceErrorServiceMessageType.Disconnected))
                            DeviceErrorService.AppendMessage(Device.Id, DeviceErrorServiceMessageType.Ok, DateTime.Now);
                    }
                }
            }
        }
    }
}
