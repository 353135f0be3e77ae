/*
 * Static MySQL data-access layer. Each public method opens its own MySqlConnection from
 * connectionString, runs parameterised SQL against device, signal, measurement, alarm, diagnostic
 * and custom-variable tables, and maps the rows into domain objects or plain values. Private
 * helpers take an open connection, so multi-step work shares one connection: device loading runs
 * GetDevices, CreateDevice, AddDeviceRedisters, AddDeviceGroupSettings and GetSetpoints in
 * sequence. Many writes are an update followed by an insert when no row was updated, and
 * table-creation checks remember their success in static flags. Shared static state covers the
 * signal-id cache, a 30-second cache of code-related items guarded by functionLock, and an hourly
 * cleanup guarded by customVariableClearLock. Most methods swallow errors and return null, empty,
 * NaN, zero or false, some log them through OutDebugMessage, and a few let them reach the caller.
 */
namespace JalvaRel.Server.DB {
    using JalvaRel.IO.F73;
    using JalvaRel.Server.ComplexSignals;
    using Ionic.Zlib;
    using MySql.Data.MySqlClient;
    using netExtensionLib.Sql;
    using netExtensionLib.Xml;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// The class is static and top-level, which lets HasColumn below be an extension method. Every
    /// field is process-wide and shared by all threads that call in.
    /// </summary>
    public static class SqlCommands {
        /// <summary>
        /// The s_key value that AddDeviceGroupSettings filters dat_group_settings by. Only rows
        /// with this key are parsed by TryGetGroupActivity.
        /// </summary>
        public const string G_S_GROUP_ACTIVITY = "GROUP_ACTIVITY";
        /// <summary>
        /// The connection string every method passes to new MySqlConnection. Setting
        /// ConnectionString changes it for all later calls, while connections that are already open
        /// keep the one they were created with.
        /// </summary>
        private static string connectionString = "server=127.0.0.1;user id=root;password=<password>;persistsecurityinfo=True";
        /// <summary>
        /// Maps the value packed by ToLong from device key and signal address to a dat_item id.
        /// Only successful lookups are stored, so an unknown pair is queried again on every call.
        /// Entries are never removed and last for the life of the process.
        /// </summary>
        private static ConcurrentDictionary<long, uint> ResolvedIds {
            get;
        } = new ConcurrentDictionary<long, uint>();

        private static readonly DateTime ZEROTIME = new DateTime(2016, 1, 1);

        /// <summary>
        /// Becomes true once CheckMonitoringTable has created or found dat_measures_online, and
        /// then saves a round trip on later checks. It is public, and Reset sets it back to false.
        /// </summary>
        public static bool canAppendMonitoring = false;
        /// <summary>
        /// Has the same role for dat_signals_time through CheckLastSignalTable. Reset does not
        /// clear it, so once it is true it stays true.
        /// </summary>
        private static bool canAppendLastSignals = false;

        /// <summary>
        /// Holds the last result of the query in GetCodeRelatedItems together with the time it was
        /// loaded. It is null until the first call and is read and replaced only while functionLock
        /// is held.
        /// </summary>
        private static CacheEntry<List<CodeRelatedItem>> cachedFunctions = null;

        /// <summary>
        /// Serialises the expiry check and the reload of cachedFunctions.
        /// </summary>
        private static readonly object functionLock = new object();

        /// <summary>
        /// Start time of the last custom-storage cleanup. MinValue makes the gap larger than 60
        /// minutes, so the first SetCustomVariable call starts a cleanup.
        /// </summary>
        private static DateTime lastCustomStorageCleanup = DateTime.MinValue;
        /// <summary>
        /// True while a CleanupCustomStorage task is running. It is set under
        /// customVariableClearLock and cleared by the task in its finally block, so no second
        /// cleanup starts while one is in progress.
        /// </summary>
        private static bool isCleanup = false;
        /// <summary>
        /// Guards the check-and-start step for the cleanup in SetCustomVariable.
        /// </summary>
        private static readonly object customVariableClearLock = new object();
        /// <summary>
        /// Set by CheckMessageInfoTable once alarm_message_info and its info column exist. Reset
        /// clears it so that the next check runs the DDL again.
        /// </summary>
        private static bool canAppendMessageInfo = false;

        public static string ConnectionString {
            get {
                return connectionString;
            }
            set {
                connectionString = value;
            }
        }

        /// <summary>
        /// When false, Repack hands data back untouched, so SaveSignal stores blocks exactly as
        /// they were given. It starts as true.
        /// </summary>
        public static bool RepackNeeded {
            get;
            set;
        } = true;

        /// <summary>
        /// Packs two 32-bit values into one 64-bit key, with high in the upper half and low in the
        /// lower half. The cast to uint keeps a negative low from being sign-extended over the high
        /// half: low -1 adds 0xFFFFFFFF instead of setting all 64 bits.
        /// </summary>
        private static long ToLong(int low, int high) {
            return (long)high << 32 | (uint)low;
        }

        /// <summary>
        /// Turns a device unique number and a signal address into a dat_item id, first through
        /// ResolvedIds and otherwise through the database. It returns null when no item matches or
        /// when any error occurs.
        /// </summary>
        public static uint? ResolveSignalId(int deviceKey, int signalAddress) {
            try {
                // The device key goes in the low half and the address in the high half. For
                // example, device key 5 and address 3 give 3·2^32 + 5 = 12884901893.
                var key = ToLong(deviceKey, signalAddress);
                if (ResolvedIds.TryGetValue(key, out uint result)) {
                    return result;
                }
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // The item belongs to the device whose group is the root of the item's own
                    // group, as found by fn_GetRootGroup. If several rows match, the first one
                    // returned wins.
                    using (var getCommand = new MySqlCommand("SELECT dat_item.id_item " +
                        " FROM dat_item " +
                        " INNER JOIN dic_group ON fn_GetRootGroup(dat_item.id_group) = dic_group.id_group  " +
                        " INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group " +
                        " INNER JOIN dat_device " +
                        " ON dat_device.id_device = dat_device_group.id_device " +
                        " WHERE dat_device.unique_number = @unique_number AND dat_item.addr = @addr", connection)) {
                        getCommand.Parameters.AddWithValue("@unique_number", deviceKey);
                        getCommand.Parameters.AddWithValue("@addr", signalAddress);
                        using (var reader = getCommand.ExecuteReader()) {
                            while (reader.Read()) {
                                var signalId = reader.GetUInt32("id_item");
                                // TryAdd is used because another thread may already have cached
                                // the same key. Either way the id just read is returned.
                                ResolvedIds.TryAdd(key, signalId);
                                return signalId;
                            }
                        }
                    }
                }

                // When no row matches, the result is null and nothing is cached, so the next call
                // asks the database again.
                return null;
            } catch {
                // A database error also gives null, so callers cannot tell a failure from an
                // unknown signal.
                return null;
            }
        }

        /// <summary>
        /// Returns the smallest factor stored for the 'HVT' key_proc on the object that owns the
        /// device, or NaN.
        /// </summary>
        public static double GetAlarmFactorByDevice(int deviceUniqueKey) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("select min(factor) from diag_result_factor " +
                        "where key_proc in ('HVT') and id_object in (select id_object from dat_device where unique_number=@unique_number)",
                         connection)) {
                        command.Parameters.AddWithValue("@unique_number", deviceUniqueKey);
                        var obj = command.ExecuteScalar();
                        // MIN over no rows yields NULL, which arrives as DBNull and falls through
                        // to NaN. Only a boxed double is returned as a number; any other type also
                        // ends in NaN.
                        if (obj is double) {
                            return (double)obj;
                        }
                    }

                    return Double.NaN;
                }
            } catch {
                return Double.NaN;
            }
        }

        /// <summary>
        /// Writes every channel factor of the context into diag_result_factor, keyed by object,
        /// device, key_proc and channel. Each row gets the context's time and its processor's
        /// factor.
        /// </summary>
        public static void UpdateAlarmFactor(Jalvarel.Expert.Kernel.AlarmFactor.AlarmFactorContext context) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // All writes share one connection without a transaction. An exception part-way
                    // leaves the earlier rows written, skips the rest, and is not reported.
                    foreach (var factor in context.AlarmFactors) {
                        foreach (var r in factor.Value.Factors) {
                            using (var u = new MySqlCommand("update diag_result_factor set " +
                                 "factor=@factor, time=@time, proc_factor=@proc_factor " +
                                 "where id_object=@id_object AND device_key=@device_key " +
                                 "AND key_proc=@key_proc and channel=@channel",
                                 connection)) {
                                u.Parameters.AddWithValue("@factor", r.Value);
                                u.Parameters.AddWithValue("@time", context.Time);
                                u.Parameters.AddWithValue("@proc_factor", factor.Value.ProcessorFactor);
                                u.Parameters.AddWithValue("@id_object", context.ObjectId);
                                u.Parameters.AddWithValue("@device_key", context.DeviceKey);
                                u.Parameters.AddWithValue("@key_proc", factor.Key);
                                u.Parameters.AddWithValue("@channel", r.Key);
                                // When the update touched a row, the channel is finished.
                                // Otherwise the insert below creates the row with the same seven
                                // values.
                                if (u.ExecuteNonQuery() > 0) {
                                    continue;
                                }
                            }

                            using (var insert = new MySqlCommand("insert into diag_result_factor " +
                                "(id_object,device_key,key_proc,channel,factor,time,proc_factor) " +
                                "values (@id_object,@device_key,@key_proc,@channel,@factor,@time,@proc_factor)",
                                connection)) {
                                insert.Parameters.AddWithValue("@factor", r.Value);
                                insert.Parameters.AddWithValue("@time", context.Time);
                                insert.Parameters.AddWithValue("@proc_factor", factor.Value.ProcessorFactor);
                                insert.Parameters.AddWithValue("@id_object", context.ObjectId);
                                insert.Parameters.AddWithValue("@device_key", context.DeviceKey);
                                insert.Parameters.AddWithValue("@key_proc", factor.Key);
                                insert.Parameters.AddWithValue("@channel", r.Key);
                                insert.ExecuteNonQuery();
                            }
                        }
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Rebuilds alarm-factor contexts for an object from diag_result_factor. Every row of the
        /// object is read, whatever its stored time.
        /// </summary>
        public static List<Jalvarel.Expert.Kernel.AlarmFactor.AlarmFactorContext> SelectContext(uint objectId, DateTime time) {
            try {
                var contexts = new List<Jalvarel.Expert.Kernel.AlarmFactor.AlarmFactorContext>();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("SELECT * from diag_result_factor where id_object=@id_object",
                        connection)) {
                        command.Parameters.AddWithValue("@id_object", objectId);
                        using (var table = new DataTable()) {
                            table.Load(command);
                            // Builds one context per device_key, and each row of that device
                            // becomes a state keyed by key_proc and channel. The time argument
                            // only stamps the new contexts and does not filter rows.
                            foreach (var group in table.Rows.OfType<DataRow>().GroupBy(r => r.GetCellAs<uint>("device_key"))) {
                                var result = new Jalvarel.Expert.Kernel.AlarmFactor.AlarmFactorContext(time, objectId, group.Key);
                                foreach (var r in group) {
                                    result.SetState(r.GetCellAs<string>("key_proc"), r.GetCellAs<uint>("channel"), r.GetCellAs<double>("factor"));
                                }

                                contexts.Add(result);
                            }
                        }
                    }
                }

                return contexts;
            } catch {
                // A failure gives null, while an object with no rows gives an empty list.
                return null;
            }
        }

        /// <summary>
        /// Reads one external value for a sensor and channel pair, and reports whether a row was
        /// found.
        /// </summary>
        public static bool QueryExternalVariable(string sensor, string channel, out float value, out DateTime time) {
            // The out values are set before the try, so every false return leaves value as NaN and
            // time as MinValue.
            value = float.NaN;
            time = DateTime.MinValue;
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var query = new MySqlCommand("SELECT value,time from dat_external_values where sensor=@sensor and channel=@channel limit 1", connection)) {
                        query.Parameters.AddWithValue("@sensor", sensor);
                        query.Parameters.AddWithValue("@channel", channel);
                        using (var reader = query.ExecuteReader()) {
                            // Because of limit 1 at most one row comes back, and the loop returns
                            // on it at once.
                            while (reader.Read()) {
                                value = reader.GetFloat("value");
                                time = reader.GetDateTime("time");
                                return true;
                            }
                        }
                    }
                }

                return false;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Tells whether dat_signals_time has a row for the device at exactly this time. There is
        /// no try block, so connection and query errors reach the caller.
        /// </summary>
        public static bool HasDatasetAtTime(uint deviceId, DateTime time) {
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand("SELECT count(*) " +
                    "from dat_signals_time where id_device=@id_device and savetime=@savetime", connection)) {
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    command.Parameters.AddWithValue("@savetime", time);
                    var result = command.ExecuteScalar();
                    // MySQL returns COUNT(*) as a 64-bit integer, which is why the result is
                    // unboxed as long. Any other type counts as no dataset.
                    if (result is long) {
                        if (((long)result) > 0) {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Reads every online value of a device, joined with dat_item to get each value's address.
        /// No error is caught.
        /// </summary>
        public static List<Tuple<DateTime, double, uint>> GetAllOnlineValuesByDevice(uint deviceId) {
            var result = new List<Tuple<DateTime, double, uint>>();
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand("SELECT  " +
                    "dat_item.addr, " +
                    "dat_measures_online.savetime,  " +
                    "dat_measures_online.value " +
                    "FROM dat_measures_online " +
                    "INNER JOIN dat_item ON dat_measures_online.id_item = dat_item.id_item " +
                    "WHERE id_device=@id_device",
                    connection)) {
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    using (var reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            // The tuple order is savetime, value, address. The value is read as a
                            // float and widened to double.
                            result.Add(new Tuple<DateTime, double, uint>(reader.GetDateTime("savetime"), reader.GetFloat("value"), reader.GetUInt32("addr")));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Finds another device on the same id_object with the requested s_type, and returns its id
        /// and unique number. Errors reach the caller.
        /// </summary>
        public static KeyValuePair<uint, uint>? GetDatabaseDeviceSource(uint deviceId, string type) {
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                // id_device<>@id_device excludes the device itself. Without ORDER BY, LIMIT 1
                // takes whichever match the server returns first.
                using (var command = new MySqlCommand("SELECT id_device,unique_number " +
                    "FROM dat_device WHERE id_object IN (SELECT id_object FROM dat_device dd WHERE dd.id_device=@id_device) " +
                    "AND id_device<>@id_device and s_type=@s_type LIMIT 1", connection)) {
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    command.Parameters.AddWithValue("@s_type", type);
                    using (var reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            // Key is id_device and Value is unique_number. The method returns null
                            // when no such sibling exists.
                            return new KeyValuePair<uint, uint>(reader.GetUInt32("id_device"), reader.GetUInt32("unique_number"));
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Counts the log events of one device channel and subsystem inside a time window.
        /// </summary>
        public static int GetDeviceEventCountBySubsystem(uint deviceKey, int channel, int subsystemId, DateTime min, DateTime max) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // Distinct timestamps are counted, not rows: three rows at 10:00, 10:00 and
                    // 10:05 count as 2. Both time bounds are exclusive, and only event_type 0 is
                    // included.
                    using (var command = new MySqlCommand(" SELECT COUNT(*) " +
                        "FROM (SELECT distinct (sys_log_device.time) " +
                        "FROM sys_log_device " +
                        " INNER JOIN dat_device ON sys_log_device.id_device = dat_device.id_device " +
                        " WHERE dat_device.unique_number = @unique_number " +
                        "AND sys_log_device.time > @min " +
                        "AND sys_log_device.time < @max " +
                        "AND sys_log_device.device_channel=@device_channel " +
                        "AND sys_log_device.event_sub_type = @event_sub_type " +
                        "AND sys_log_device.event_type = 0) AS SLD", connection)) {
                        command.Parameters.AddWithValue("@unique_number", deviceKey);
                        command.Parameters.AddWithValue("@device_channel", channel);
                        command.Parameters.AddWithValue("@event_sub_type", subsystemId);
                        command.Parameters.AddWithValue("@min", min);
                        command.Parameters.AddWithValue("@max", max);
                        // Casting to IConvertible lets Convert.ToInt32 take whatever integer type
                        // the connector returns for COUNT. A null result gives 0.
                        var count = command.ExecuteScalar() as IConvertible;
                        if (count != null) {
                            return Convert.ToInt32(count);
                        }

                        return 0;
                    }
                }
            } catch {
                // Any error counts as zero events.
                return 0;
            }
        }

        /// <summary>
        /// Deletes device log rows older than removeOlder. Errors are dropped.
        /// </summary>
        public static void ClearSysLogDevice(DateTime removeOlder) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // Rows whose id_device is 0 or less are kept, however old they are. ORDER BY
                    // time makes the delete go oldest first.
                    using (var command = new MySqlCommand("delete from sys_log_device where time<@time AND id_device>0 order by time", connection)) {
                        // The timeout is raised to at least 300 seconds, and a larger configured
                        // value is left as it is.
                        if (command.CommandTimeout < 300) {
                            command.CommandTimeout = 300;
                        }

                        command.Parameters.AddWithValue("@time", removeOlder);
                        command.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Inserts each log entry as its own statement on one shared connection.
        /// </summary>
        public static void AppendLogMessages(IEnumerable<SysLogDeviceEntry> items) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // There is no transaction: an entry that fails stops the loop, entries before
                    // it stay written, and the error is dropped.
                    foreach (var item in items) {
                        using (var command = new MySqlCommand("insert into sys_log_device (" +
                            "id_device, device_channel, time, event_type, event_sub_type, " +
                            "value, message) values (" +
                            "@id_device, @device_channel, @time, @event_type, @event_sub_type, " +
                            "@value, @message)", connection)) {
                            command.Parameters.AddWithValue("@id_device", item.IdDevice);
                            command.Parameters.AddWithValue("@device_channel", item.Channel);
                            command.Parameters.AddWithValue("@time", item.Time);
                            // The entry type is stored as its integer value.
                            command.Parameters.AddWithValue("@event_type", (int)item.Type);
                            command.Parameters.AddWithValue("@event_sub_type", item.SubType);
                            command.Parameters.AddWithValue("@value", item.Value);
                            command.Parameters.AddWithValue("@message", item.Message);
                            command.ExecuteNonQuery();
                        }
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Runs the given SQL text as a non-query on a fresh connection. Errors are dropped, so
        /// callers get no sign of failure.
        /// </summary>
        public static void ExecuteScrypt(string script) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand(script, connection)) {
                        command.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns the addr of an online device of type 'TDMM0MAIN' on the same object as deviceId.
        /// </summary>
        public static byte? GetMainModuleAddress(int deviceId) {
            string daddr = "SELECT addr FROM dat_device WHERE " +
                "s_type='TDMM0MAIN' and online=1 and id_object=(SELECT id_object FROM dat_device WHERE id_device=@id_device) limit 1";
            try {
                using (var conn = new MySqlConnection(connectionString)) {
                    conn.Open();
                    using (var command = new MySqlCommand(daddr, conn)) {
                        command.Parameters.AddWithValue("@id_device", deviceId);
                        var result = command.ExecuteScalar();
                        // Convert.ToByte throws for values above 255 and for DBNull. The catch
                        // turns both cases into null, the same answer as a missing row.
                        if (result != null) {
                            return Convert.ToByte(result);
                        }
                    }
                }

                return null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Lists the devices whose online value is above zero, as a DataTable that the caller must
        /// dispose. It returns null on any error.
        /// </summary>
        public static DataTable GetEnabledDevices() {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // Only four columns are loaded: id_device, id_object, unique_number and
                    // s_type.
                    using (var command = new MySqlCommand("SELECT " +
                        " id_device, " +
                        " id_object, " +
                        " unique_number, s_type FROM dat_device WHERE dat_device.online > 0",
                        connection)) {
                        var result = new DataTable();
                        result.Load(command);
                        return result;
                    }
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Reads the (channel, state) pairs stored for an object, rule and device before a given
        /// time.
        /// </summary>
        public static List<KeyValuePair<int, int>> GetDiagStates(uint idObject, uint deviceKey, int ruleKey,
            DateTime savetime) {
            try {
                var result = new List<KeyValuePair<int, int>>();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // Only states saved strictly before savetime are read, and they come back in
                    // whatever order the server returns.
                    using (var command = new MySqlCommand("select diag_result_state.channel, diag_result_state.state " +
                        "from diag_result_state WHERE " +
                        "(id_object = @id_object) AND (rule_key = @rule_key) AND " +
                        "(device_unique_key = @device_unique_key) AND (savetime < @savetime)",
                        connection)) {
                        command.Parameters.AddWithValue("@id_object", idObject);
                        command.Parameters.AddWithValue("@rule_key", ruleKey);
                        command.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        command.Parameters.AddWithValue("@savetime", savetime);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                result.Add(new KeyValuePair<int, int>(reader.GetInt32("channel"), reader.GetInt32("state")));
                            }
                        }
                    }
                }

                return result;
            } catch {
                // Errors give an empty list, which looks the same as having no states.
                return new List<KeyValuePair<int, int>>();
            }
        }

        /// <summary>
        /// Records a rule's state for a channel, then removes entries that were written without a
        /// rule for that channel.
        /// </summary>
        public static void InsertDiagState(uint idObject, uint deviceKey, int ruleKey, int state, int channel, DateTime savetime, uint deviceId) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    var success = false;
                    // A row with a NULL channel also matches, so a channel-less row for this
                    // object, rule and device is updated in place and keeps its NULL channel.
                    using (var command = new MySqlCommand("UPDATE diag_result_state SET state = @state, savetime = @savetime " +
                        "WHERE (id_object = @id_object) AND" +
                        " (rule_key = @rule_key) AND (device_unique_key = @device_unique_key)" +
                        " AND (channel = @channel OR channel IS NULL)", connection)) {
                        command.Parameters.AddWithValue("@state", state);
                        command.Parameters.AddWithValue("@savetime", savetime);
                        command.Parameters.AddWithValue("@id_object", idObject);
                        command.Parameters.AddWithValue("@rule_key", ruleKey);
                        command.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        command.Parameters.AddWithValue("@channel", channel);
                        success = command.ExecuteNonQuery() > 0;
                    }

                    // A new row is inserted only when the update touched nothing, which gives
                    // update-or-insert without needing a unique key.
                    if (!success) {
                        using (var command = new MySqlCommand("INSERT INTO diag_result_state (" +
                            "id_object, rule_key, state, device_unique_key, channel, " +
                            "savetime) VALUES (" +
                            "@id_object, @rule_key, @state, @device_unique_key, " +
                            "@channel, @savetime)", connection)) {
                            command.Parameters.AddWithValue("@state", state);
                            command.Parameters.AddWithValue("@savetime", savetime);
                            command.Parameters.AddWithValue("@id_object", idObject);
                            command.Parameters.AddWithValue("@rule_key", ruleKey);
                            command.Parameters.AddWithValue("@device_unique_key", deviceKey);
                            command.Parameters.AddWithValue("@channel", channel);
                            command.ExecuteNonQuery();
                        }
                    }

                    // Removes rows with a negative rule_key for this object, device and channel.
                    // UpdateDiagState writes rule_key -1, so a state set there is dropped once any
                    // rule stores a state for the channel.
                    using (var delete = new MySqlCommand("delete from diag_result_state where id_object=@id_object " +
                        "and device_unique_key=@device_unique_key and channel=@channel and rule_key<0",
                        connection)) {
                        delete.Parameters.AddWithValue("@id_object", idObject);
                        delete.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        delete.Parameters.AddWithValue("@channel", channel);
                        delete.ExecuteNonQuery();
                    }

                    // Negative-state locks for this device id and channel are cleared too. This
                    // statement uses deviceId, while the statements above use idObject and
                    // deviceKey.
                    using (var delete = new MySqlCommand("delete from dat_device_state_lock where state<0 and " +
                        "id_device=@id_device and channel=@channel",
                        connection)) {
                        delete.Parameters.AddWithValue("@id_device", deviceId);
                        delete.Parameters.AddWithValue("@channel", channel);
                        delete.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns the numeric code carried by the newest positive custom variable of a device
        /// channel, or 0.
        /// </summary>
        public static int GetPDExpertCode(uint deviceKey, int channel) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // The variables are the ones SetCustomVariable stores with key_0 = 2, key_1 =
                    // device and key_2 = channel. Those with a value above zero and a key_string
                    // starting with 'DPDINONZERO_' are kept, and the one saved most recently wins.
                    using (var command = new MySqlCommand("SELECT custom_variable_invoker.key_string" +
                        " FROM custom_variable_storage INNER JOIN " +
                        " custom_variable_invoker " +
                        " ON custom_variable_storage.id_invoker = custom_variable_invoker.id_invoker" +
                        " WHERE custom_variable_invoker.key_string LIKE 'DPDINONZERO_%'" +
                        " AND custom_variable_storage.value > 0 " +
                        " AND custom_variable_invoker.key_0 = 2 " +
                        " AND custom_variable_invoker.key_1 = @device " +
                        " AND custom_variable_invoker.key_2 = @channel " +
                        " ORDER BY savetime DESC LIMIT 1",
                        connection)) {
                        command.Parameters.AddWithValue("@device", deviceKey);
                        command.Parameters.AddWithValue("@channel", channel);
                        var result = command.ExecuteScalar();
                        if (result != null && result != DBNull.Value) {
                            var value = result as string;
                            if (!string.IsNullOrEmpty(value)) {
                                // The code is the text after the prefix, so 'DPDINONZERO_12' gives
                                // 12. A remainder that is not numeric makes Convert throw, and the
                                // catch returns 0.
                                value = value.Replace("DPDINONZERO_", string.Empty);
                                return Convert.ToInt32(value);
                            }
                        }
                    }
                }

                return 0;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Loads the state locks of a device for the given channels.
        /// </summary>
        public static List<Jalvarel.Expert.Kernel.ExpertStateLock> GetStateLocks(uint deviceKey, IEnumerable<uint> channels) {
            try {
                // With no channels the method returns early, which avoids sending 'in ()' to the
                // server.
                if (!channels.Any()) {
                    return new List<Jalvarel.Expert.Kernel.ExpertStateLock>();
                }

                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("SELECT dat_device_state_lock.* FROM dat_device_state_lock " +
                        " INNER JOIN dat_device ON dat_device_state_lock.id_device = dat_device.id_device " +
                        " WHERE dat_device.unique_number = @deviceKey " +
                        " AND dat_device_state_lock.channel in (" + string.Join(", ", channels) + ")",
                        connection)) {
                        command.Parameters.AddWithValue("@deviceKey", deviceKey);
                        using (var reader = command.ExecuteReader()) {
                            var result = new List<Jalvarel.Expert.Kernel.ExpertStateLock>();
                            while (reader.Read()) {
                                // Each lock carries the deviceKey argument rather than a value
                                // from the row. GetString throws on NULL, so a NULL comment or
                                // caller turns the whole call into null.
                                result.Add(new Jalvarel.Expert.Kernel.ExpertStateLock(reader.GetUInt32("channel"), deviceKey, reader.GetInt32("state")) {
                                    Comment = reader.GetString("comment"),
                                    Caller = reader.GetString("caller"),
                                    Time = reader.GetDateTime("locktime")
                                });
                            }

                            return result;
                        }
                    }
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Returns the state of the newest open DEVICE alarm whose state is above zero for this
        /// device key, or 0. There is no try block.
        /// </summary>
        public static int GetDeviceCondition(uint deviceKey) {
            // date_end IS NULL selects messages that FinalizeMessage has not closed yet.
            var sql = " SELECT alarm_state.state " +
                " FROM alarm_state " +
                " INNER JOIN alarm_message ON alarm_state.id_message = alarm_message.id " +
                " INNER JOIN dat_device ON alarm_message.id_obj = dat_device.id_device" +
                " WHERE alarm_message.type_obj = 'DEVICE'" +
                "AND alarm_state.state > 0 AND alarm_message.date_end IS NULL " +
                "AND dat_device.unique_number = @deviceKey " +
                "ORDER BY alarm_state.savetime DESC LIMIT 1";
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand(sql, connection)) {
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    if (command.ExecuteScalar() is IConvertible result) {
                        return Convert.ToInt32(result);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the highest diagnostic state of a device, limited to the given channels when any
        /// are passed.
        /// </summary>
        public static int GetMaxDiagState(uint deviceKey, params int[] channels) {
            string sql = "select max(state) " +
                "from diag_result_state where (device_unique_key=@deviceKey)";
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                if (channels != null && channels.Length > 0) {
                    // The channels are inlined only when there are some. GetMaxDiagState(7, 1, 2)
                    // adds 'channel in (1,2)', while passing no channels covers every channel of
                    // the device.
                    sql = string.Format("{0} and (channel in ({1}))", sql, string.Join(",", channels));
                }

                using (var command = new MySqlCommand(sql, connection)) {
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    var result = command.ExecuteScalar();
                    // MAX over no rows is NULL, and that is reported as 0. Errors reach the
                    // caller.
                    if (result != null && result != DBNull.Value) {
                        return Convert.ToInt32(result);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the latest date_confirm later than from among the states of ITEM messages. It
        /// gives null when there is none or on error.
        /// </summary>
        public static DateTime? GetMaxConfirmTime(DateTime from) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand(" SELECT  MAX(alarm_state.date_confirm) " +
                        " FROM alarm_state " +
                        " INNER JOIN alarm_message " +
                        " ON alarm_state.id_message = alarm_message.id " +
                        " WHERE alarm_message.type_obj = 'ITEM' and alarm_state.date_confirm>@from", connection)) {
                        command.Parameters.AddWithValue("@from", from);
                        var value = command.ExecuteScalar();
                        if (value == null || value == DBNull.Value) {
                            return null;
                        }

                        return Convert.ToDateTime(value);
                    }
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Writes the distance values of a segment to distributed_monitoring_extra in batches, then
        /// stamps the rows that still hold ZEROTIME.
        /// </summary>
        public static void InsertDistValuesExtra(IEnumerable<DistValue> values, uint segmentId, DateTime time,
            int? round = null) {
            try {
                // values is enumerated here to count it and again in the loop below, so a lazy
                // sequence runs twice.
                var split = -(values.Count() / 256);
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    var items = new List<DistValue>();
                    foreach (var i in values) {
                        items.Add(i);
                        // A batch is flushed when it reaches 257 items, so 600 values go out as
                        // 257, 257 and 86. Clear reuses the list after BulkUpdateExtra has
                        // finished with it.
                        if (items.Count > 256) {
                            BulkUpdateExtra(connection, segmentId, items, round, split, time);
                            split++;
                            items.Clear();
                        }
                    }

                    // Sends the remainder. BulkUpdateExtra returns at once when it is empty, so
                    // the count never needs checking here.
                    BulkUpdateExtra(connection, segmentId, items, round, split, time);

                    // Any row of this segment that the batches left at ZEROTIME now gets time.
                    using (var chtime = new MySqlCommand("update distributed_monitoring_extra set updatetime=@t " +
                        "where id_segment=@id and updatetime=@zero", connection)) {
                        chtime.Parameters.AddWithValue("@t", time);
                        chtime.Parameters.AddWithValue("@id", segmentId);
                        chtime.Parameters.AddWithValue("@zero", ZEROTIME);
                        chtime.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Same flow as InsertDistValuesExtra, but writing to distributed_monitoring through
        /// BulkUpdate.
        /// </summary>
        public static void InsertDistValues(IEnumerable<DistValue> values, uint segmentId, DateTime time, int? round = null) {
            try {
                var split = -(values.Count() / 256);
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    var items = new List<DistValue>();
                    foreach (var i in values) {
                        items.Add(i);
                        // Same 257-item batch limit as the extra variant.
                        if (items.Count > 256) {
                            BulkUpdate(connection, segmentId, items, round, split, time);
                            split++;
                            items.Clear();
                        }
                    }

                    BulkUpdate(connection, segmentId, items, round, split, time);

                    // Stamps the rows of this segment still at ZEROTIME with the real time, after
                    // all batches have run.
                    using (var chtime = new MySqlCommand("update distributed_monitoring set updatetime=@t " +
                        "where id_segment=@id and updatetime=@zero", connection)) {
                        chtime.Parameters.AddWithValue("@t", time);
                        chtime.Parameters.AddWithValue("@id", segmentId);
                        chtime.Parameters.AddWithValue("@zero", ZEROTIME);
                        chtime.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Sends one batch of distance values as a single multi-statement command on the caller's
        /// open connection.
        /// </summary>
        private static void BulkUpdate(MySqlConnection connection, uint segmentId, List<DistValue> values, int? round,
            int counter, DateTime time) {
            try {
                if (values.Count == 0) {
                    return;
                }

                var sb = new System.Text.StringBuilder();
                using (var cmd = new MySqlCommand()) {
                    cmd.Connection = connection;
                    for (var i = 0; i < values.Count; i++) {
                        var valName = string.Format("@v{0}", i);
                        var idName = string.Format("@s{0}", i);
                        var distName = string.Format("@d{0}", i);
                        // Each value becomes its own INSERT ... ON DUPLICATE KEY UPDATE statement,
                        // and the statements are joined into one command text. Parameter names
                        // carry the index, so @v0, @s0 and @d0 belong to the first value, and
                        // numbering starts again at 0 for each batch because each batch gets a new
                        // command.
                        sb.AppendLine(string.Format("insert into distributed_monitoring (value,updatetime,id_segment,distance) " +
                            "values ({0}, @timenow, {1}, {2}) " +
                            "on duplicate key update  updatetime=fn_SwitchTime(value,{0},updatetime,@timenow), value={0}, id_segment={1}, distance={2};",
                            valName,
                            idName,
                            distName));
                        // With round set, values are rounded to that many decimals first, so
                        // 21.456 with round 1 is stored as 21.5. Without it the value is stored as
                        // given.
                        if (round != null) {
                            cmd.Parameters.AddWithValue(valName, Math.Round(values[i].Value, round.Value));
                        } else {
                            cmd.Parameters.AddWithValue(valName, values[i].Value);
                        }

                        cmd.Parameters.AddWithValue(idName, segmentId);
                        cmd.Parameters.AddWithValue(distName, values[i].Distance);
                    }

                    // @timenow is always ZEROTIME, never the time argument. fn_SwitchTime receives
                    // the stored value, the new value, the stored updatetime and ZEROTIME, and its
                    // result becomes the updatetime.
                    cmd.Parameters.AddWithValue("@timenow", ZEROTIME);
                    cmd.CommandText = sb.ToString();

                    // ExecuteNonQuery runs the whole batch. Errors are swallowed per batch, so a
                    // failed batch does not stop the ones after it.
                    cmd.ExecuteNonQuery();
                }
            } catch {
            }
        }

        /// <summary>
        /// Builds statements the same way as BulkUpdate, but targets distributed_monitoring_extra.
        /// </summary>
        private static void BulkUpdateExtra(MySqlConnection connection, uint segmentId, List<DistValue> values, int? round,
            int counter, DateTime time) {
            try {
                if (values.Count == 0) {
                    return;
                }

                var sb = new System.Text.StringBuilder();
                using (var cmd = new MySqlCommand()) {
                    cmd.Connection = connection;
                    for (var i = 0; i < values.Count; i++) {
                        var valName = string.Format("@v{0}", i);
                        var idName = string.Format("@s{0}", i);
                        var distName = string.Format("@d{0}", i);
                        sb.AppendLine(string.Format("insert into distributed_monitoring_extra (value,updatetime,id_segment,distance) " +
                            "values ({0}, @timenow, {1}, {2}) " +
                            "on duplicate key update  updatetime=fn_SwitchTime(value,{0},updatetime,@timenow), value={0}, id_segment={1}, distance={2};",
                            valName,
                            idName,
                            distName));
                        if (round != null) {
                            cmd.Parameters.AddWithValue(valName, Math.Round(values[i].Value, round.Value));
                        } else {
                            cmd.Parameters.AddWithValue(valName, values[i].Value);
                        }

                        cmd.Parameters.AddWithValue(idName, segmentId);
                        cmd.Parameters.AddWithValue(distName, values[i].Distance);
                    }

                    // ZEROTIME again; InsertDistValuesExtra stamps these rows with the real time
                    // afterwards.
                    cmd.Parameters.AddWithValue("@timenow", ZEROTIME);
                    cmd.CommandText = sb.ToString();

                    cmd.ExecuteNonQuery();
                }
            } catch {
            }
        }

        /// <summary>
        /// Loads the distributed measure objects with their ordered segments and the joints of
        /// those segments. Errors reach the caller.
        /// </summary>
        public static List<DistObject> GetDistObjects() {
            var result = new List<DistObject>();
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand("select * from distributed_segment", connection)) {
                    using (var table = new DataTable()) {
                        table.Load(command);
                        // Rows are grouped by id_distributed_object into one DistObject each, and
                        // segments are added in ascending value of the order column.
                        foreach (var i in table.Rows.OfType<DataRow>().GroupBy(f => f.GetCellAs<uint>("id_distributed_object"))) {
                            var element = new DistObject {
                                Id = i.Key,
                            };
                            foreach (var j in i.OrderBy(f => f.GetCellAs<int>("order"))) {
                                var r = new DistSegment(element) {
                                    Id = j.GetCellAs<uint>("id"),
                                    Channel = j.GetCellAs<uint>("device_channel"),
                                    DeviceId = j.GetCellAs<uint>("id_device"),
                                    From = j.GetCellAs<double>("segment_start"),
                                    To = j.GetCellAs<double>("segment_end"),
                                    Order = j.GetCellAs<int>("order"),
                                    Offset = j.GetCellAs<int>("offset")
                                };

                                // settings is optional XML. A NULL value leaves the segment's
                                // Settings as the constructor set it.
                                if (!j.IsNull("settings")) {
                                    r.Settings = JalvaRel.Data.CableTemperatureSettings
                                        .FromXml(j.GetCellAs<string>("settings"));
                                }

                                element.Segments.Add(r);
                            }

                            result.Add(element);
                        }
                    }
                }

                // The DataTable above is already fully loaded, so the connection is free for this
                // reader.
                using (var query = new MySqlCommand("select id_segment,joint_type,distance " +
                    "from distributed_segment_joint", connection)) {
                    using (var dataReader = query.ExecuteReader()) {
                        while (dataReader.Read()) {
                            var id = dataReader.GetUInt32("id_segment");
                            // Each joint is attached through a linear search over all loaded
                            // segments. A joint whose id_segment matches no segment is ignored.
                            var segment = result.SelectMany(r => r.Segments).FirstOrDefault(s => s.Id == id);
                            if (segment != null) {
                                segment.Joints.Add(new Joint {
                                    Distance = dataReader.GetDouble("distance"),
                                    Type = dataReader.GetInt32("joint_type"),
                                });
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Loads every relay definition and flags the relays whose signal has setpoints with
        /// message creation enabled.
        /// </summary>
        public static List<Relay.RelayEntry> GetRelays() {
            try {
                var result = new List<Relay.RelayEntry>();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("select * from dat_relay", connection)) {
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                var entry = new Relay.RelayEntry {
                                    Id = reader.GetUInt32("id"),
                                    SignalId = reader.GetUInt32("id_item"),
                                    DriverId = reader.GetUInt32("id_driver"),
                                    RelayDeviceId = reader.GetUInt32("id_relaydevice"),
                                    RelayKey = reader.GetUInt32("relay_key"),
                                    ActionType = (Relay.RelayActionType)reader.GetUInt32("action_type"),
                                    Min = reader.GetFloat("v_min"),
                                    Max = reader.GetFloat("v_max"),
                                };
                                // The trigger columns may be NULL. NULL leaves Interval and Delay
                                // at their defaults; otherwise the whole seconds become a
                                // TimeSpan.
                                if (!reader.IsNull("trigger_time_s")) {
                                    entry.Interval = TimeSpan.FromSeconds(reader.GetUInt32("trigger_time_s"));
                                }

                                if (!reader.IsNull("trigger_delay_s")) {
                                    entry.Delay = TimeSpan.FromSeconds(reader.GetUInt32("trigger_delay_s"));
                                }

                                // Any non-zero relay_value counts as true.
                                entry.ConditionValue = reader.GetUInt32("relay_value") != 0;
                                result.Add(entry);
                            }
                        }
                    }
                }

                // GetConfirmable returns distinct ids, so each entry joins at most once. Matched
                // entries are flagged before Check runs. If that query failed, nothing matches and
                // no entry is flagged.
                foreach (var entry in result.Join(GetConfirmable(), a => a.SignalId, b => b, (a, b) => a)) {
                    entry.HasActiveThresholds = true;
                    entry.Check();
                }

                return result;
            } catch {
                // Any error, including one thrown by Check, drops all the entries read so far and
                // gives an empty list.
                return new List<Relay.RelayEntry>();
            }
        }

        /// <summary>
        /// Returns the distinct ids of items that have a setpoint and create_message = 1. It
        /// returns an empty array on error.
        /// </summary>
        private static IEnumerable<uint> GetConfirmable() {
            var sql = " SELECT DISTINCT  dat_item.id_item  FROM dat_item_setpoint  INNER JOIN dat_item  ON dat_item_setpoint.id_item = dat_item.id_item  WHERE dat_item.create_message = 1";
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    var result = new List<uint>();
                    using (var command = new MySqlCommand(sql, connection)) {
                        using (var dataReader = command.ExecuteReader()) {
                            while (dataReader.Read()) {
                                result.Add(dataReader.GetUInt32("id_item"));
                            }
                        }
                    }

                    return result;
                }
            } catch {
                return new uint[0];
            }
        }

        /// <summary>
        /// Creates dat_signals_info when it is missing. IF NOT EXISTS lets the call repeat, and
        /// errors are dropped.
        /// </summary>
        internal static void CheckDatSignalsInfoTable() {
            var sql = "CREATE TABLE IF NOT EXISTS dat_signals_info (" +
                "  id_device INT(11) UNSIGNED NOT NULL," +
                "  savetime TIMESTAMP NOT NULL DEFAULT current_timestamp() ON UPDATE CURRENT_TIMESTAMP," +
                "  channel SMALLINT(6) NOT NULL," +
                "  type SMALLINT(6) NOT NULL DEFAULT 0," +
                "  INDEX IDX_dat_signals_info(id_device, savetime)," +
                "  CONSTRAINT FK_dat_signals_info_dat_device_id_device FOREIGN KEY(id_device)" +
                "  REFERENCES dat_device(id_device) ON DELETE CASCADE ON UPDATE CASCADE" +
                "  )" +
                "  ENGINE = INNODB; ";
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand(sql, connection)) {
                        command.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Inserts one dat_signals_info row; errors are dropped. type defaults to 0, the same as
        /// the column default.
        /// </summary>
        public static void InsertDatSignalInfo(uint idDevice, DateTime savetime, ushort channel, byte type = 0) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("insert into dat_signals_info " +
                        "(id_device,savetime,channel,type) " +
                        "values (@id_devicel,@savetime,@channel,@type)", connection)) {
                        command.Parameters.AddWithValue("@id_devicel", idDevice);
                        command.Parameters.AddWithValue("@savetime", savetime);
                        command.Parameters.AddWithValue("@channel", channel);
                        command.Parameters.AddWithValue("@type", type);
                        command.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Changes rule_type to a nullable INT and adds subtype after based_on_rule only when it is
        /// missing, so the call can repeat. Errors are dropped.
        /// </summary>
        public static void CheckRuleTable() {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("ALTER TABLE diag_rule " +
                        " MODIFY COLUMN rule_type INT(11) DEFAULT NULL, " +
                        " ADD COLUMN IF NOT EXISTS subtype INT(11) DEFAULT NULL AFTER based_on_rule;", connection)) {
                        command.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Returns the distinct keys of online devices that have an open DEVICE message with a
        /// state of 2. Errors give an empty list.
        /// </summary>
        public static List<uint> GetInactiveDeviceKeys() {
            try {
                using (var conn = new MySqlConnection(connectionString)) {
                    conn.Open();
                    var result = new List<uint>();
                    using (var cmd = new MySqlCommand("SELECT DISTINCT dat_device.unique_number FROM alarm_state " +
                        "Inner Join alarm_message ON  alarm_state.id_message = alarm_message.id " +
                        "Inner Join dat_device ON  alarm_message.id_obj = dat_device.id_device" +
                        " WHERE " +
                        " alarm_state.state = 2 and alarm_message.type_obj = 'DEVICE'" +
                        " and dat_device.online=1 and alarm_message.date_end is NULL " +
                        "ORDER BY alarm_message.date_end ", conn)) {
                        using (var reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                result.Add(reader.GetUInt32("unique_number"));
                            }
                        }
                    }

                    return result;
                }
            } catch {
                return new List<uint>();
            }
        }

        /// <summary>
        /// Reads the distance values of one measure object that changed after time, from the main
        /// table or the extra table.
        /// </summary>
        public static List<DistValueTime> GetDistValues(DateTime time, uint iddo,
            bool extra) {
            var result = new List<DistValueTime>();
            try {
                // The table name is one of two fixed strings, so the concatenation puts no caller
                // text into the SQL.
                var table = "distributed_monitoring";
                if (extra) {
                    table = "distributed_monitoring_extra";
                }

                // Every segment of measure object iddo is covered, but only rows with updatetime
                // after time are read. distance is read as an integer.
                var sql = "SELECT  " +
                    table + ".distance, " +
                    table + ".value, " +
                    table + ".updatetime" +
                    " FROM " +
                    table + " " +
                    " INNER JOIN distributed_segment " +
                    " ON " +
                    table + ".id_segment = distributed_segment.id  " +
                    "INNER JOIN distributed_measure_object " +
                    "ON distributed_segment.id_distributed_object = distributed_measure_object.id" +
                    " WHERE " +
                    " distributed_measure_object.id = @iddo AND " +
                    table + ".updatetime > @time";
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand(sql, connection)) {
                        command.Parameters.AddWithValue("@time", time);
                        command.Parameters.AddWithValue("@iddo", iddo);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                result.Add(new DistValueTime {
                                    Dist = reader.GetInt32("distance"),
                                    Value = reader.GetDouble("value"),
                                    Time = reader.GetDateTime("updatetime"),
                                });
                            }
                        }
                    }
                }

                return result;
            } catch {
                // result is declared outside the try, so an error returns the rows read before it.
                return result;
            }
        }

        /// <summary>
        /// Reads every online value written after from, together with its address and device key.
        /// </summary>
        public static List<ComplexValue> GetLastOnlineValues(DateTime from) {
            try {
                var result = new List<ComplexValue>();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand(" SELECT dat_measures_online.* " +
                        " ,dat_item.addr, dat_device.unique_number " +
                        " FROM dat_measures_online INNER JOIN dat_item " +
                        " ON dat_measures_online.id_item = dat_item.id_item " +
                        " INNER JOIN dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                        " INNER JOIN dat_device_group " +
                        " ON dat_device_group.id_group = dic_group.id_group " +
                        " INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device" +
                        " WHERE dat_measures_online.updatetime>@time", connection)) {
                        command.Parameters.AddWithValue("@time", from);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                // ChangeTime comes from updatetime, the moment AppendOnline last
                                // wrote the row. Time comes from savetime, the measurement time
                                // passed to AppendOnline.
                                result.Add(new ComplexValue {
                                    SignalId = reader.GetUInt32("id_item"),
                                    Address = reader.GetInt32("addr"),
                                    Device = reader.GetInt32("unique_number"),
                                    State = reader.GetInt32("state"),
                                    ChangeTime = reader.GetDateTime("updatetime"),
                                    Time = reader.GetDateTime("savetime"),
                                    Value = reader.GetDouble("value"),
                                });
                            }
                        }
                    }
                }

                return result;
            } catch {
                return new List<ComplexValue>();
            }
        }

        /// <summary>
        /// Makes sure dat_measures_online exists and reports whether online values can be written.
        /// </summary>
        public static bool CheckMonitoringTable() {
            // After one success, later calls return without a round trip until Reset clears the
            // flag.
            if (canAppendMonitoring) {
                return true;
            }

            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("CREATE TABLE " +
                        "IF NOT EXISTS dat_measures_online " +
                        "(  id_item int(10) UNSIGNED NOT NULL," +
                        "  id_device int(10) UNSIGNED NOT NULL, " +
                        " savetime timestamp DEFAULT CURRENT_TIMESTAMP" +
                        " ON UPDATE CURRENT_TIMESTAMP,  " +
                        "updatetime timestamp DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP,  " +
                        "value float NOT NULL,  state tinyint(4) NOT NULL,  " +
                        "UNIQUE INDEX FK_IX_dat_measures_online_dat_item_id_item " +
                        "(id_item),  " +
                        "INDEX IX_update (updatetime),  " +
                        "CONSTRAINT FK_dat_measures_online_dat_item_id_item FOREIGN KEY (id_item)  " +
                        "REFERENCES dat_item (id_item) " +
                        "ON DELETE CASCADE ON UPDATE NO ACTION)  " +
                        "ENGINE = INNODB CHARACTER SET utf8 COLLATE utf8_unicode_ci;",
                        connection)) {
                        command.ExecuteNonQuery();
                        canAppendMonitoring = true;
                    }
                }
            } catch {
                // A failure leaves the flag false, so the next call tries again.
                canAppendMonitoring = false;
            }

            return canAppendMonitoring;
        }

        /// <summary>
        /// Makes sure dat_signals_time exists and reports whether it can be used. It caches success
        /// the same way CheckMonitoringTable does.
        /// </summary>
        public static bool CheckLastSignalTable() {
            if (canAppendLastSignals) {
                return true;
            }

            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("CREATE TABLE " +
                        "IF NOT EXISTS dat_signals_time " +
                        "(  id_device int(10) UNSIGNED NOT NULL," +
                        "  savetime timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
                        "  " +
                        "CONSTRAINT FK_dat_signals_time_dat_device_id_device FOREIGN KEY (id_device)  " +
                        "REFERENCES dat_device (id_device) " +
                        "ON DELETE CASCADE ON UPDATE NO ACTION  )  " +
                        "ENGINE = INNODB  CHARACTER SET utf8 " +
                        " COLLATE utf8_unicode_ci",
                        connection)) {
                        command.ExecuteNonQuery();
                        canAppendLastSignals = true;
                    }
                }
            } catch {
                // On failure the next call retries the CREATE.
                canAppendLastSignals = false;
            }

            return canAppendLastSignals;
        }

        /// <summary>
        /// Keeps one row per device holding its last signal time. Nothing is written when the table
        /// cannot be created.
        /// </summary>
        public static void AppendLastSignalTime(uint deviceId, DateTime savetime) {
            try {
                if (CheckLastSignalTable()) {
                    using (var connection = new MySqlConnection(connectionString)) {
                        connection.Open();
                        using (var update = new MySqlCommand(
                            "update dat_signals_time set savetime=@savetime " +
                            "where id_device=@id_device",
                            connection)) {
                            update.Parameters.AddWithValue("@id_device", deviceId);
                            update.Parameters.AddWithValue("@savetime", savetime);
                            // A row was updated, so no insert is needed. Otherwise the insert
                            // below creates the device's first row.
                            if (update.ExecuteNonQuery() > 0) {
                                return;
                            }
                        }

                        using (var insert = new MySqlCommand("insert into dat_signals_time " +
                            "(id_device,savetime) " +
                            "values (@id_device, @savetime)", connection)) {
                            insert.Parameters.AddWithValue("@id_device", deviceId);
                            insert.Parameters.AddWithValue("@savetime", savetime);
                            insert.ExecuteNonQuery();
                        }
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Moves each device's recorded last signal time forward to the newest matching dat_signals
        /// row, if a newer one exists.
        /// </summary>
        public static void CheckDatSignalTime() {
            try {
                if (CheckLastSignalTable()) {
                    using (var connection = new MySqlConnection(connectionString)) {
                        connection.Open();
                        // Rows are loaded into a DataTable first so that no reader is open on the
                        // connection while the per-device queries below run, because a
                        // MySqlConnection allows only one open reader.
                        using (var table = new DataTable()) {
                            using (var select = new MySqlCommand("select * from dat_signals_time", connection)) {
                                table.Load(select);
                            }

                            foreach (DataRow row in table.Rows) {
                                var deviceId = row.GetCellAs<uint>("id_device");
                                // Looks for the newest savetime in dat_signals after the recorded
                                // one, ignoring types of 65535 and above. A hit is written through
                                // AppendLastSignalTime, which opens its own connection.
                                using (var command = new MySqlCommand("select max(savetime) from dat_signals " +
                                    "where id_device=@id_device and savetime>@savetime and type<65535", connection)) {
                                    command.Parameters.AddWithValue("@id_device", deviceId);
                                    command.Parameters.AddWithValue("@savetime", row.GetCellAs<DateTime>("savetime"));
                                    // MAX over no rows is NULL, which is not a DateTime, so
                                    // devices with nothing newer keep their time.
                                    if (command.ExecuteScalar() is DateTime last) {
                                        AppendLastSignalTime(deviceId, last);
                                    }
                                }
                            }
                        }
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Reads a device's recorded last signal time on the caller's open connection and leaves
        /// that connection open.
        /// </summary>
        public static DateTime? GetLastSavetimeFromLastSavetimeTable(uint deviceId,
            MySqlConnection connection) {
            try {
                if (CheckLastSignalTable()) {
                    using (var command = new MySqlCommand("select savetime from dat_signals_time where id_device=@id_device" +
                        " limit 1;", connection)) {
                        command.Parameters.AddWithValue("@id_device", deviceId);
                        var result = command.ExecuteScalar();
                        if (result is DateTime) {
                            return (DateTime)result;
                        }
                    }
                }

                // Null when the table cannot be created, has no row for the device, or the query
                // fails.
                return null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Writes the latest value of an item into dat_measures_online on the caller's connection.
        /// Nothing is written when that table cannot be created, and errors are dropped.
        /// </summary>
        private static void AppendOnline(MySqlConnection connection, uint id, double value, int state, DateTime timestamp,
            uint deviceId) {
            try {
                if (CheckMonitoringTable()) {
                    // updatetime is the local time of this write and savetime is the measurement
                    // time. The update and the insert use the same now.
                    var now = DateTime.Now;
                    using (var update = new MySqlCommand("update dat_measures_online set " +
                        "value=@value,state=@state,savetime=@savetime,updatetime=@updatetime " +
                        "where id_item=@id_item", connection)) {
                        update.Parameters.AddWithValue("@id_item", id);
                        update.Parameters.AddWithValue("@savetime", timestamp);
                        update.Parameters.AddWithValue("@value", value);
                        update.Parameters.AddWithValue("@state", state);
                        update.Parameters.AddWithValue("@updatetime", now);
                        // dat_measures_online has a unique index on id_item, and updating before
                        // inserting keeps exactly one row per item.
                        if (update.ExecuteNonQuery() > 0) {
                            return;
                        }
                    }

                    using (var insert = new MySqlCommand("insert into dat_measures_online " +
                        "(id_device,id_item,savetime,updatetime,value,state) values " +
                        "(@id_device, @id_item,@savetime,@updatetime,@value,@state)",
                        connection)) {
                        insert.Parameters.AddWithValue("@id_item", id);
                        insert.Parameters.AddWithValue("@id_device", deviceId);
                        insert.Parameters.AddWithValue("@savetime", timestamp);
                        insert.Parameters.AddWithValue("@value", value);
                        insert.Parameters.AddWithValue("@state", state);
                        insert.Parameters.AddWithValue("@updatetime", now);
                        insert.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Stores one measurement, deciding between history, deletion and skipping, and always
        /// attempts the online write once a connection is open.
        /// </summary>
        public static bool AddMeasure(uint id, double value, int state, DateTime savetime, bool onlineValuesOnly,
            bool isArchiveGroup, double absChange, uint deviceId) {
            // NaN and infinite values are refused before any connection opens, so even the online
            // table is not updated for them.
            if (double.IsNaN(value) || double.IsInfinity(value)) {
                return false;
            }
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    try {
                        // Archive-group values bypass SkipNeeded. Other values are dropped when
                        // SkipNeeded reports a small and recent change. In both cases
                        // onlineValuesOnly deletes the item's history from dat_measures instead of
                        // appending to it.
                        if (isArchiveGroup) {
                            if (onlineValuesOnly) {
                                DeleteMeasure(id, connection);
                                return true;
                            } else {
                                return AppendValue(id, value, state, savetime, connection);
                            }
                        } else {
                            if (SkipNeeded(id, value, connection, absChange)) {
                                return false;
                            }

                            if (onlineValuesOnly) {
                                DeleteMeasure(id, connection);
                                return true;
                            } else {
                                return AppendValue(id, value, state, savetime, connection);
                            }
                        }
                    } finally {
                        // This runs after every path once the connection is open, including skips,
                        // deletes and exceptions, so AppendOnline is called for each value that
                        // got this far.
                        AppendOnline(connection, id, value, state, savetime, deviceId);
                    }
                }
            } catch (Exception exc) {
                // Errors are logged and reported as false; by then the finally block has already
                // attempted the online write.
                OutDebugMessage(exc);
                return false;
            }
        }

        /// <summary>
        /// Appends one history row on the caller's connection. It returns true or throws; it has no
        /// failure return value.
        /// </summary>
        public static bool AppendValue(uint id, double value, int state, DateTime savetime,
            MySqlConnection connection) {
            using (var insert = new MySqlCommand("INSERT INTO dat_measures (" +
                "id_item, savetime, value, state) Values(" +
                "@ID_ITEM, @DATE, @VALUE, @STATE)", connection)) {
                insert.Parameters.AddWithValue("@ID_ITEM", id);
                insert.Parameters.AddWithValue("@VALUE", value);
                insert.Parameters.AddWithValue("@DATE", savetime);
                insert.Parameters.AddWithValue("@STATE", state);
                insert.ExecuteNonQuery();
                return true;
            }
        }

        /// <summary>
        /// Maps id_item to addr for the items whose root group belongs to deviceId.
        /// </summary>
        public static Dictionary<int, int> DeviceItemAddresses(int deviceId) {
            try {
                var result = new Dictionary<int, int>();
                using (var cn = new MySqlConnection(connectionString)) {
                    cn.Open();
                    using (var cmd = new MySqlCommand("  SELECT dat_item.id_item ,dat_item.addr FROM dat_item " +
                        " INNER JOIN dic_group " +
                        " ON fn_GetRootGroup(dat_item.id_group) = dic_group.id_group " +
                        " INNER JOIN dat_device_group " +
                        " ON dat_device_group.id_group = dic_group.id_group " +
                        " where id_device=@id", cn)) {
                        cmd.Parameters.AddWithValue("@id", deviceId);
                        using (var reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                // A repeated id_item makes Dictionary.Add throw, and the catch
                                // then returns null for the whole map.
                                result.Add(reader.GetInt32("id_item"), reader.GetInt32("addr"));
                            }
                        }
                    }
                }

                return result;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Removes the data_store row with this key. Errors are dropped.
        /// </summary>
        public static void DropStoredData(string key) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // key is quoted with backticks in the SQL because it is a reserved word in
                    // MySQL.
                    using (var command = new MySqlCommand("delete from data_store where `key`=@key", connection)) {
                        command.Parameters.AddWithValue("@key", key);
                        command.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// This is an iterator, so nothing runs until enumeration starts. The connection stays open
        /// until enumeration ends or the enumerator is disposed, and errors appear during
        /// enumeration.
        /// </summary>
        public static IEnumerable<CodePattern> GetCodePatterns(int patternId) {
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand("SELECT * FROM complex_signal where id_complex_signal=@id", connection)) {
                    command.Parameters.AddWithValue("@id", patternId);
                    using (var reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            yield return new CodePattern {
                                Id = reader.GetInt32("id_complex_signal"),
                                Code = reader.GetString("function")
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the items related to complex signals, reloading them from the database at most
        /// every 30 seconds.
        /// </summary>
        public static List<CodeRelatedItem> GetCodeRelatedItems() {
            // Loads each complex-signal item link and resolves the item's device through its root
            // group.
            List<CodeRelatedItem> GetCodeRelatedItemsInternal() {
                var result = new List<CodeRelatedItem>();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("SELECT complex_signal_item.id, complex_signal_item.id_complex_signal, complex_signal_item.id_item, " +
                        " complex_signal_item.related_item_device_key, " +
                        " complex_signal_item.related_item_address, complex_signal_item.variable, dat_item.addr, dat_device.unique_number,dat_device.id_device, dat_item.create_message " +
                        " FROM complex_signal_item INNER JOIN " +
                        " dat_item ON complex_signal_item.id_item = dat_item.id_item INNER JOIN " +
                        " dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group INNER JOIN " +
                        " dat_device_group ON dic_group.id_group = dat_device_group.id_group INNER JOIN " +
                        " dat_device ON dat_device_group.id_device = dat_device.id_device", connection)) {
                        using (var reader = command.ExecuteReader()) {
                            uint deviceKey = 0;
                            while (reader.Read()) {
                                deviceKey = reader.GetUInt32("unique_number");
                                // A NULL related_item_device_key falls back to the row's own
                                // device key.
                                result.Add(new CodeRelatedItem {
                                    Id = reader.GetInt32("id"),
                                    CreateMessage = reader.GetInt32("create_message") > 0,
                                    SignalAddress = reader.GetInt32("addr"),
                                    Name = reader.GetString("variable"),
                                    IdComplexSignal = reader.GetInt32("id_complex_signal"),
                                    RelatedDeviceKey = reader.IsNull("related_item_device_key")
                                        ? (int)deviceKey
                                        : reader.GetInt32("related_item_device_key"),
                                    RelatedItemAddress = reader.GetInt32("related_item_address"),
                                    SignalId = reader.GetUInt32("id_item"),
                                    ParentDeviceUniqueKey = deviceKey,
                                    DeviceId = reader.GetUInt32("id_device")
                                });
                            }
                        }
                    }
                }

                return result;
            }

            // The lock turns the expiry check and the reload into one step, so concurrent callers
            // trigger only one reload and the others wait for it. Every caller within 30 seconds
            // gets the same List instance and sees changes made by any other caller. A reload that
            // throws leaves the previous entry in place.
            lock (functionLock) {
                if (cachedFunctions == null || cachedFunctions.IsExpired(TimeSpan.FromSeconds(30))) {
                    cachedFunctions = new CacheEntry<List<CodeRelatedItem>>(GetCodeRelatedItemsInternal());
                }

                return cachedFunctions.Item;
            }
        }

        /// <summary>
        /// Returns every dat_signals row stored at exactly savetime for the device key as an
        /// F73Block. archived above zero is passed as true, and errors reach the caller.
        /// </summary>
        public static List<F73Block> GetDataBlocks(uint deviceKey, DateTime savetime) {
            var result = new List<F73Block>();
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand(" SELECT dat_signals.value,dat_signals.type,dat_signals.archived,dat_signals.savetime " +
                    " FROM dat_signals INNER JOIN dat_device ON dat_signals.id_device = dat_device.id_device " +
                    " WHERE (dat_device.unique_number=@deviceKey) AND (dat_signals.savetime=@savetime)", connection)) {
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    command.Parameters.AddWithValue("@savetime", savetime);
                    var table = new DataTable();
                    table.Load(command);
                    foreach (var row in table.Rows.Cast<DataRow>()) {
                        result.Add(new F73Block(row["value"] as byte[], Convert.ToInt32(row["type"]), Convert.ToInt32(row["archived"]) > 0) {
                            SaveTime = savetime
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the newest history time of a device's items in groups whose type+0 is 2 or 3.
        /// </summary>
        public static DateTime GetDateTimeFromArchiveGroup(uint deviceId, MySqlConnection connection) {
            try {
                using (var command = new MySqlCommand(" SELECT  MAX(dat_measures.savetime) AS maxTime FROM dat_measures " +
                    " INNER JOIN dat_item " +
                    " ON dat_measures.id_item = dat_item.id_item INNER JOIN dic_group " +
                    "   ON dat_item.id_group = dic_group.id_group " +
                    " INNER JOIN dat_device_group " +
                    "   ON dat_device_group.id_group = fn_getRootGroup(dic_group.id_group) " +
                    " WHERE (dic_group.type+0 IN (2,3)) AND (dat_device_group.id_device=@ID_DEVICE)", connection)) {
                    command.Parameters.AddWithValue("@ID_DEVICE", deviceId);
                    var result = command.ExecuteScalar();
                    if (result == null || result == DBNull.Value) {
                        // When there is no such measurement, or on error, the fixed fallback date
                        // is returned; GetLastSignalSavetime returns the same date on its own
                        // errors.
                        return new DateTime(2005, 12, 31);
                    }

                    return Convert.ToDateTime(result);
                }
            } catch {
                return new DateTime(2005, 12, 31);
            }
        }

        /// <summary>
        /// Reads a device's attributes. Columns are read by position: 0 is id_attribute and 1 is
        /// s_value.
        /// </summary>
        private static List<KeyValuePair<uint, string>> AttributesByDevice(uint deviceId, MySqlConnection connection) {
            var result = new List<KeyValuePair<uint, string>>();
            using (var command = new MySqlCommand("select id_attribute,s_value from dat_device_attribute where id_device=@id_device", connection)) {
                command.Parameters.AddWithValue("@id_device", deviceId);
                using (var reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        result.Add(new KeyValuePair<uint, string>(reader.GetUInt32(0), reader.GetString(1)));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// With an id, that device is read whatever its online flag. Without one, every device with
        /// online = 1 is read. The caller owns the returned DataTable.
        /// </summary>
        private static DataTable GetDevices(MySqlConnection connection, uint? deviceId) {
            var sql = "SELECT id_device, s_type,s_name, addr, rate, time_offset, unique_number FROM dat_device ";
            if (deviceId.HasValue) {
                sql += "where id_device = @deviceId";
            } else {
                sql += "where online = 1";
            }

            using (var command = new MySqlCommand(sql, connection)) {
                if (deviceId.HasValue) {
                    command.Parameters.AddWithValue("@deviceId", deviceId.Value);
                }

                var table = new DataTable();
                table.Load(command);
                return table;
            }
        }

        /// <summary>
        /// Returns (addr, sclpath) pairs for items that have a non-empty sclpath. Ids are joined
        /// into the SQL, so with none the text ends in 'in ()' and the query throws, since nothing
        /// here catches errors.
        /// </summary>
        public static List<KeyValuePair<int, string>> GetSclPathsOfSignals(params uint[] signalIds) {
            var result = new List<KeyValuePair<int, string>>();
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand("SELECT addr,sclpath FROM dat_item WHERE sclpath IS NOT NULL AND sclpath<>'' " +
                    "AND id_item in (" + string.Join(", ", signalIds) + ")", connection)) {
                    using (var reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            result.Add(new KeyValuePair<int, string>(reader.GetInt32("addr"), reader.GetString("sclpath")));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds a DeviceInfo, with registers, for every online device that the protocol filter
        /// accepts.
        /// </summary>
        public static List<DeviceInfo> GetDeviceInfo(DeviceQueryMode mode) {
            var result = new List<DeviceInfo>();
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                // The block list and the abs-change list are read once and shared by all devices.
                var blockList = GetBlockList(null, connection);
                var absChangeList = GetAbsChangeList(connection);
                using (var table = GetDevices(connection, null)) {
                    foreach (DataRow row in table.Rows) {
                        var device = CreateDevice(row, connection);
                        var include = true;
                        var isIec104 = false;
                        // Attribute 19 is read as protocol and attribute 15 as iecFlag. A missing
                        // attribute leaves its variable null.
                        device.Attributes.TryGetValue(19u, out string protocol);
                        if (device.Attributes.TryGetValue(15u, out string iecFlag)) {
                            // '1' is accepted without parsing. Any other text must parse as an
                            // integer above zero, and text that does not parse throws out of the
                            // method.
                            isIec104 = iecFlag == "1" || Convert.ToInt32(iecFlag) > 0;
                        }

                        // For example, iecFlag '0' with protocol 'IEC 61850 MMS Client' is
                        // included in Iec61850 mode and in the default mode, but not in
                        // Iec608705104 mode.
                        switch (mode) {
                        case DeviceQueryMode.Iec608705104:
                            include = isIec104 || protocol == "IEC 60870-5-104 Master";
                            break;

                        case DeviceQueryMode.Iec61850:
                            include = protocol == "IEC 61850 MMS Client";
                            break;

                        default:
                            include = !isIec104 && protocol != "IEC 60870-5-104 Master";
                            break;
                        }

                        if (include) {
                            // Registers are loaded only for included devices, always with
                            // IgnoreDiagnostic.
                            AddDeviceRedisters(connection, device, RegisterQueryMode.IgnoreDiagnostic, blockList, absChangeList);
                            result.Add(device);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Lists the object ids of a device's virtual-device entries plus the device's own
        /// id_object. UNION drops duplicates, and errors give null.
        /// </summary>
        public static List<uint> GetDeviceObjects(uint deviceKey) {
            try {
                var result = new List<uint>();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("SELECT dat_device_virtual.id_object FROM dat_device_virtual " +
                        " INNER JOIN dat_device " +
                        " ON dat_device_virtual.id_device = dat_device.id_device " +
                        " WHERE dat_device.unique_number = @deviceKey UNION SELECT dat_device.id_object FROM dat_device WHERE unique_number=@deviceKey", connection)) {
                        command.Parameters.AddWithValue("@deviceKey", deviceKey);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                result.Add(reader.GetUInt32(0));
                            }
                        }
                    }
                }

                return result;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Reads the group settings of each channel group of a device, keyed by channel.
        /// </summary>
        public static List<JalvaRel.Data.GroupChanelSettings> GetGroupChannelSettings(uint deviceUniqueKey) {
            var result = new List<JalvaRel.Data.GroupChanelSettings>();
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand("SELECT dic_group.id_group, dic_group.channel,dat_group_settings.s_key,dat_group_settings.s_value FROM dat_device_group " +
                    "  INNER JOIN dic_group ON dat_device_group.id_group = fn_getRootGroup(dic_group.id_group) " +
                    "  INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                    "  INNER JOIN dat_group_settings ON dat_group_settings.id_group = dic_group.id_group " +
                    " WHERE dic_group.channel IS NOT NULL AND dat_device.unique_number = @deviceKey", connection)) {
                    command.Parameters.AddWithValue("@deviceKey", deviceUniqueKey);
                    using (var table = new DataTable()) {
                        table.Load(command);
                        // One settings object is built per channel. GroupId ends as the id_group
                        // of the last row in the group, and for a repeated s_key the first value
                        // read is kept.
                        foreach (var group in table.Rows.Cast<DataRow>().GroupBy(r => r["channel"])) {
                            var settings = new JalvaRel.Data.GroupChanelSettings {
                                Channel = Convert.ToUInt32(group.Key)
                            };
                            foreach (var row in group) {
                                settings.GroupId = Convert.ToUInt32(row["id_group"]);
                                var key = row["s_key"] as string;
                                if (!settings.Settings.ContainsKey(key)) {
                                    settings.Settings.Add(key, row["s_value"] as string);
                                }
                            }

                            result.Add(settings);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one object setting. It gives null when there is no row, when the value is not a
        /// string, or on error.
        /// </summary>
        public static string GetObjectSettingByKey(uint idObject, string key) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("select s_value from dic_object_settings where id_object=@id_object and s_key=@s_key limit 1;", connection)) {
                        command.Parameters.AddWithValue("@id_object", idObject);
                        command.Parameters.AddWithValue("@s_key", key);
                        return command.ExecuteScalar() as string;
                    }
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Reads the history of the given addresses and channels of a device, grouped by channel.
        /// </summary>
        public static Dictionary<uint, List<HistoryItem>> GetHistoryByChannels(uint deviceKey, DateTime from, DateTime to,
            IEnumerable<uint> channels, IEnumerable<int> addresses) {
            var result = new Dictionary<uint, List<HistoryItem>>();
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                // Addresses and channels are de-duplicated and inlined. If either is empty, the
                // SQL has 'IN ()' and the query throws. Both time bounds are exclusive.
                using (var command = new MySqlCommand(string.Format("SELECT dat_item.id_item, dat_item.channel, dat_measures.savetime, " +
                    " dat_measures.value " +
                    " FROM dat_measures INNER JOIN dat_item ON dat_measures.id_item = dat_item.id_item " +
                    " INNER JOIN dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                    " INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group " +
                    " INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                    " WHERE (dat_item.addr IN ({0})) AND (dat_item.channel IN ({1})) AND dat_device.unique_number = @deviceKey " +
                    " AND (dat_measures.savetime>@from) AND (dat_measures.savetime<@to) order by dat_measures.savetime",
                    string.Join(",", addresses.Distinct()),
                    string.Join(",", channels.Distinct())), connection)) {
                    // The timeout is raised to 300 seconds for this history scan.
                    command.CommandTimeout = 300;
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    command.Parameters.AddWithValue("@from", from);
                    command.Parameters.AddWithValue("@to", to);
                    using (var table = new DataTable()) {
                        table.Load(command);
                        // Each channel becomes a key whose list is ordered by time. A channel with
                        // no rows gets no key at all.
                        foreach (var group in table.Rows.Cast<DataRow>().GroupBy(r => Convert.ToUInt32(r["channel"]))) {
                            result.Add(group.Key, new List<HistoryItem>(group.Select(r => new HistoryItem {
                                Value = Convert.ToDouble(r["value"]),
                                SignalId = Convert.ToInt32(r["id_item"]),
                                Time = Convert.ToDateTime(r["savetime"])
                            }).OrderBy(h => h.Time)));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns history as HistoryItem values by giving GetHistoryAs an identity selector.
        /// </summary>
        public static List<HistoryItem> GetHistoryConverted(uint address, uint deviceKey, DateTime from, DateTime to) {
            return GetHistoryAs(address, deviceKey, from, to, v => v);
        }

        /// <summary>
        /// Reads a signal's history in two steps on one connection and maps each row through
        /// selector.
        /// </summary>
        public static List<T> GetHistoryAs<T>(uint address, uint deviceKey, DateTime from, DateTime to,
            Func<HistoryItem, T> selector) where T : JalvaRel.Data.ISignalValue {
            using (var connection = new MySqlConnection(connectionString)) {
                var result = new List<T>();
                connection.Open();
                uint signalId = 0;
                // The first step turns address and device key into one id_item. For an unknown
                // signal an empty list is returned without running the second query.
                using (var command = new MySqlCommand("SELECT id_item FROM dat_item " +
                    " INNER JOIN dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group" +
                    " INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group" +
                    " INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device" +
                    " WHERE (dat_item.addr = @address) AND (dat_device.unique_number = @deviceKey) LIMIT 1", connection)) {
                    command.Parameters.AddWithValue("@address", address);
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    var id = command.ExecuteScalar() as IConvertible;
                    if (id == null) {
                        return result;
                    }

                    signalId = Convert.ToUInt32(id);
                }

                // The window excludes from and includes to, unlike GetHistoryByChannels, whose
                // bounds are both exclusive.
                using (var command = new MySqlCommand("SELECT dat_measures.savetime, " +
                    " dat_measures.VALUE, " +
                    " dat_measures.STATE FROM dat_measures WHERE id_item = @id_item" +
                    " AND (dat_measures.savetime > @from) AND (dat_measures.savetime <= @to) ORDER BY dat_measures.savetime", connection)) {
                    command.CommandTimeout = 300;
                    command.Parameters.AddWithValue("@id_item", signalId);
                    command.Parameters.AddWithValue("@from", from);
                    command.Parameters.AddWithValue("@to", to);
                    using (var reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            var item = new HistoryItem {
                                Value = reader.GetDouble("value"),
                                State = reader.GetInt32("state"),
                                Time = reader.GetDateTime("savetime")
                            };
                            // The selector is applied as each row is read, so a selector that
                            // throws ends the call with that exception.
                            result.Add(selector(item));
                        }

                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Deserialises every saved circuit from dat_schematic.
        /// </summary>
        public static List<JalvaRel.Circuit.SavePackage> LoadSchematic() {
            var result = new List<JalvaRel.Circuit.SavePackage>();
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("select * from dat_schematic", connection)) {
                        using (var table = new DataTable()) {
                            table.Load(command);
                            foreach (DataRow row in table.Rows) {
                                // A row whose data fails to deserialise is skipped instead of
                                // failing the whole load.
                                try {
                                    var package = JalvaRel.Circuit.SavePackage.FromByteArray(row["data"] as byte[]);
                                    result.Add(package);
                                } catch {
                                }
                            }
                        }
                    }
                }

                return result;
            } catch {
                // Connection and query errors return the packages read so far.
                return result;
            }
        }

        /// <summary>
        /// Returns the newest savetime strictly before savetime and within the previous 24 hours,
        /// ignoring types of 65535 and above. For 12:00 the window starts at 12:00 the day before.
        /// It returns null when there is none, and errors reach the caller.
        /// </summary>
        public static DateTime? GetPreviousTime(uint deviceKey, DateTime savetime) {
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand("select max(savetime) from dat_signals inner join dat_device on dat_device.id_device=dat_signals.id_device " +
                    " where (dat_device.unique_number=@unique_number) and (savetime<@to) and (savetime>@from) and (dat_signals.type<65535)", connection)) {
                    command.Parameters.AddWithValue("@unique_number", deviceKey);
                    command.Parameters.AddWithValue("@from", savetime.Subtract(TimeSpan.FromDays(1)));
                    command.Parameters.AddWithValue("@to", savetime);
                    if (command.ExecuteScalar() is DateTime previous) {
                        return previous;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the blocks stored at the most recent save times of a device, optionally adding
        /// the row that setupSql in QueryLastBlocks finds.
        /// </summary>
        public static DataBlockRangeCollection GetRangeDataBlocks(uint deviceKey, DateTime savetime, bool incluseetup,
            TimeSpan span, params int[] typeIn) {
            var result = new DataBlockRangeCollection();
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                // Takes at most the 24 newest distinct savetimes in [savetime - span, savetime],
                // newest first.
                using (var command = new MySqlCommand("select distinct savetime from dat_signals inner join dat_device on dat_device.id_device=dat_signals.id_device " +
                    " where (dat_device.unique_number=@id) and (savetime>=@from) and (savetime<=@to) and (dat_signals.type<65535) order by savetime desc limit 24", connection)) {
                    command.Parameters.AddWithValue("@id", deviceKey);
                    command.Parameters.AddWithValue("@from", savetime.Subtract(span));
                    command.Parameters.AddWithValue("@to", savetime);
                    using (var reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            var range = new DataBlockRange {
                                Time = reader.GetDateTime("savetime")
                            };
                            result.Items.Add(range);
                        }
                    }
                }

                // With incluseetup false, every QueryLastBlocks call gets false. With it true, a
                // range asks for the setupSql row only while no block added so far has a Type of
                // 65536 or more: the first range always asks, and once such a block is present the
                // later ranges stop asking.
                foreach (var range in result.Items) {
                    if (incluseetup) {
                        var hasSetup = result.Items.SelectMany(i => i.Blocks).Any(b => b.Type >= 65536);
                        range.Blocks.AddRange(QueryLastBlocks(connection, deviceKey, range.Time, !hasSetup, typeIn));
                    } else {
                        range.Blocks.AddRange(QueryLastBlocks(connection, deviceKey, range.Time, incluseetup, typeIn));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the blocks of a device stored at exactly savetime, optionally filtered by type,
        /// and optionally joined with the setupSql row.
        /// </summary>
        private static List<F73Block> QueryLastBlocks(MySqlConnection connection, uint deviceKey, DateTime savetime,
            bool incluseetup, int[] typeIn) {
            var result = new List<F73Block>();
            var typeFilter = string.Empty;
            // typeIn restricts only the first SELECT; for example, {1, 3} adds 'AND
            // (dat_signals.type in (1,3))'.
            if (typeIn != null && typeIn.Length > 0) {
                typeFilter = string.Format("AND (dat_signals.type in ({0}))", string.Join(",", typeIn));
            }

            var sql = string.Format("SELECT dat_signals.id_signal, dat_signals.savetime,dat_signals.value,dat_signals.type,dat_signals.archived " +
                " FROM dat_signals " +
                " INNER JOIN dat_device ON dat_signals.id_device = dat_device.id_device " +
                " WHERE (dat_device.unique_number=@deviceKey) AND (dat_signals.savetime=@savetime) {0}", typeFilter);
            if (incluseetup) {
                var setupSql = " SELECT dat_signals.id_signal, " +
                    " dat_signals.savetime, " +
                    " dat_signals.value, " +
                    " dat_signals.type, " +
                    " dat_signals.archived " +
                    " FROM dat_signals " +
                    " INNER JOIN dat_device ON dat_signals.id_device = dat_device.id_device " +
                    "  WHERE (dat_signals.savetime <= @savetime) AND (dat_signals.type>=65535) AND (dat_device.unique_number = @deviceKey) ORDER BY dat_signals.savetime DESC LIMIT 1";
                // The parentheses keep ORDER BY and LIMIT 1 inside setupSql, so it adds the single
                // newest row with type 65535 or above saved at or before savetime.
                sql = "(" + sql + ") UNION ALL (" + setupSql + ")";
            }

            using (var command = new MySqlCommand(sql, connection) { CommandTimeout = 65 }) {
                command.Parameters.AddWithValue("@deviceKey", deviceKey);
                command.Parameters.AddWithValue("@savetime", savetime);
                using (var table = new DataTable()) {
                    table.Load(command);
                    foreach (var row in table.Rows.Cast<DataRow>()) {
                        // SaveTime comes from the row itself, so the setupSql block keeps its own
                        // time, which may be earlier than savetime.
                        result.Add(new F73Block(row["value"] as byte[], Convert.ToInt32(row["type"]), Convert.ToInt32(row["archived"]) > 0) {
                            Id = Convert.ToUInt64(row["id_signal"]),
                            SaveTime = (DateTime)row["savetime"]
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Both helpers catch their own errors, so false only means the connection could not be
        /// opened. Otherwise time and crc hold the helpers' results or their fallbacks.
        /// </summary>
        public static bool GetLastSavetimeAndConfigCrc(uint deviceId, out DateTime time, out int crc) {
            time = DateTime.MinValue;
            crc = 0;
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    time = GetLastSignalSavetime(deviceId, connection);
                    crc = GetLastConfigCrc(deviceId, connection);
                }

                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Finds a device's last signal time through a chain of fallbacks: dat_signals_time, then
        /// the newest dat_signals row with a type below 65535, then GetDateTimeFromArchiveGroup.
        /// </summary>
        private static DateTime GetLastSignalSavetime(uint deviceId, MySqlConnection connection) {
            try {
                var last = GetLastSavetimeFromLastSavetimeTable(deviceId, connection);
                if (last.HasValue) {
                    return last.Value;
                }

                using (var command = new MySqlCommand("select savetime from dat_signals where (dat_signals.id_device=@ID_DEVICE) " +
                    "and (dat_signals.type<65535) order by savetime desc limit 1;") { Connection = connection }) {
                    command.Parameters.AddWithValue("@ID_DEVICE", deviceId);
                    var result = command.ExecuteScalar();
                    if (result == null || result == DBNull.Value) {
                        return GetDateTimeFromArchiveGroup(deviceId, connection);
                    }

                    return Convert.ToDateTime(result);
                }
            } catch {
                // Errors give the same fixed fallback date that GetDateTimeFromArchiveGroup uses.
                return new DateTime(2005, 12, 31);
            }
        }

        /// <summary>
        /// Returns, as the crc, the type column of the newest dat_signals row whose type is above
        /// 65535. It gives 0 when there is none or on error.
        /// </summary>
        private static int GetLastConfigCrc(uint deviceId, MySqlConnection connection) {
            try {
                using (var command = new MySqlCommand("SELECT `type` FROM dat_signals WHERE (id_device = @ID_DEVICE) " +
                    "AND (`type` > 65535) ORDER BY savetime DESC LIMIT 1;") { Connection = connection }) {
                    command.Parameters.AddWithValue("@ID_DEVICE", deviceId);
                    var result = command.ExecuteScalar();
                    if (result == null || result == DBNull.Value) {
                        return 0;
                    }

                    return Convert.ToInt32(result);
                }
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Reads a device's latest starttime of signals with a type below 65535, together with the
        /// device's s_type.
        /// </summary>
        public static bool GetLastSignaTimelByUniqueId(uint deviceUniqueId, out DateTime time, out string deviceType) {
            time = DateTime.MinValue;
            deviceType = null;
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("SELECT MAX(dat_signals.starttime) AS mtime, dat_device.s_type " +
                        " FROM dat_signals INNER JOIN dat_device ON dat_signals.id_device = dat_device.id_device " +
                        " WHERE dat_device.unique_number = @deviceKey AND dat_signals.type < 65535", connection)) {
                        command.Parameters.AddWithValue("@deviceKey", deviceUniqueId);
                        var table = new DataTable();
                        table.Load(command);
                        // MAX without GROUP BY always returns one row. With no matching signals
                        // mtime is DBNull, the cast throws, and the catch returns false.
                        if (table.Rows.Count > 0) {
                            time = (DateTime)table.Rows[0]["mtime"];
                            deviceType = table.Rows[0]["s_type"] as string;
                            return true;
                        }

                        return false;
                    }
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns an item's online value, or null when the monitoring table is unavailable or has
        /// no row. id_item is unique there, so at most one row comes back. Errors reach the caller.
        /// </summary>
        public static ComplexValue GetLastValue(int signalId) {
            if (CheckMonitoringTable()) {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("SELECT * FROM dat_measures_online where id_item=@id order by savetime desc limit 1;")) {
                        command.Connection = connection;
                        command.Parameters.AddWithValue("@id", signalId);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                return new ComplexValue {
                                    Value = reader.GetDouble("value"),
                                    State = reader.GetInt32("state"),
                                    Time = reader.GetDateTime("savetime")
                                };
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Finds the stored value of a signal nearest to time, looking only within one day either
        /// side.
        /// </summary>
        public static ComplexValue GetClosestValue(uint deviceKey, int address, DateTime time) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // The archive is searched first, ordered by distance from time: for 12:00 with
                    // rows at 11:50 and 12:20, 11:50 wins, 600 seconds against 1200.
                    using (var command = new MySqlCommand("SELECT dat_measures.value, " +
                        " dat_measures.savetime, " +
                        " dat_measures.state " +
                        " FROM dat_measures " +
                        " INNER JOIN dat_item ON dat_measures.id_item = dat_item.id_item " +
                        " INNER JOIN dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                        " INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group " +
                        " INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                        " WHERE dat_device.unique_number = @unique_number AND dat_item.addr=@addr" +
                        " and dat_measures.savetime>date_sub(@time,interval 1 day) and dat_measures.savetime<date_add(@time,interval 1 day)" +
                        " ORDER BY ABS(UNIX_TIMESTAMP(@time)-UNIX_TIMESTAMP(dat_measures.savetime)) LIMIT 1", connection)) {
                        command.Parameters.AddWithValue("@addr", address);
                        command.Parameters.AddWithValue("@unique_number", deviceKey);
                        command.Parameters.AddWithValue("@time", time);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                return new ComplexValue {
                                    Value = reader.GetDouble("value"),
                                    State = reader.GetInt16("state"),
                                    Time = reader.GetDateTime("savetime")
                                };
                            }
                        }
                    }

                    // When there is no archive row, the online value is used, but only if its
                    // savetime lies within one day of time.
                    using (var command = new MySqlCommand("SELECT  dat_measures_online.savetime, " +
                        " dat_measures_online.value, dat_measures_online.state " +
                        " FROM dat_measures_online " +
                        " INNER JOIN dat_device ON dat_measures_online.id_device = dat_device.id_device " +
                        " INNER JOIN dat_item ON dat_measures_online.id_item = dat_item.id_item " +
                        " WHERE dat_device.unique_number = @unique_number AND dat_item.addr = @addr LIMIT 1;", connection)) {
                        command.Parameters.AddWithValue("@addr", address);
                        command.Parameters.AddWithValue("@unique_number", deviceKey);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                var value = new ComplexValue {
                                    Value = reader.GetDouble("value"),
                                    State = reader.GetInt16("state"),
                                    Time = reader.GetDateTime("savetime")
                                };
                                if (Math.Abs((value.Time - time).TotalDays) > 1) {
                                    return null;
                                }

                                return value;
                            }
                        }

                        return null;
                    }
                }
            } catch (Exception exc) {
                OutDebugMessage(exc);
                return null;
            }
        }

        /// <summary>
        /// Returns the last value of a signal from the fastest source available, along with the
        /// device type.
        /// </summary>
        public static ComplexValue GetLastValue(int deviceKey, int address, out string deviceType) {
            deviceType = null;
            try {
                // ValueCache is tried first. On a hit, deviceType comes from the cache and
                // ChangeTime is the cache's last database write time.
                var cached = ValueCache.Instance.GetValue((uint)deviceKey, (uint)address, out deviceType);
                if (cached != null) {
                    return new ComplexValue {
                        Value = cached.Value,
                        State = cached.State,
                        Time = cached.Time,
                        ChangeTime = cached.LastDBTime
                    };
                }

                // When the monitoring table is available, its row decides the answer: no row
                // returns null without trying the archive below.
                if (CheckMonitoringTable()) {
                    using (var connection = new MySqlConnection(connectionString)) {
                        connection.Open();
                        using (var command = new MySqlCommand("SELECT  dat_device.s_type, " +
                            " dat_measures_online.savetime, " +
                            " dat_measures_online.value,dat_measures_online.state " +
                            " FROM dat_measures_online " +
                            " INNER JOIN dat_item " +
                            " ON dat_measures_online.id_item = dat_item.id_item " +
                            " INNER JOIN dat_device " +
                            "   ON dat_measures_online.id_device = dat_device.id_device" +
                            " where dat_item.addr=@addr and dat_device.unique_number=@un limit 1", connection)) {
                            command.Parameters.AddWithValue("@addr", address);
                            command.Parameters.AddWithValue("@un", deviceKey);
                            using (var reader = command.ExecuteReader()) {
                                while (reader.Read()) {
                                    deviceType = reader.GetString("s_type");
                                    return new ComplexValue {
                                        Value = reader.GetDouble("value"),
                                        State = reader.GetInt16("state"),
                                        Time = reader.GetDateTime("savetime")
                                    };
                                }
                            }

                            return null;
                        }
                    }
                }

                // This is reached only when the monitoring table cannot be created. The query
                // takes each item's newest savetime in dat_measures, breaks ties by the largest
                // id_measure, and then keeps the row for this device and address; STRAIGHT_JOIN
                // fixes the join order as written.
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("SELECT   STRAIGHT_JOIN      dat_measures_1.savetime, dat_measures_1.value, dat_measures_1.state, dat_device.s_type\r\n" +
                        "FROM            (SELECT        by_time.m_time, by_time.id_item, MAX(dat_measures_1.id_measure) AS m_id\r\n" +
                        "                          FROM            (SELECT        MAX(savetime) AS m_time, id_item\r\n" +
                        "                                                    FROM            dat_measures\r\n" +
                        "                                                    GROUP BY id_item) by_time INNER JOIN\r\n" +
                        "                                                    dat_measures dat_measures_1 ON by_time.id_item = dat_measures_1.id_item AND by_time.m_time = dat_measures_1.savetime\r\n" +
                        "                          GROUP BY by_time.m_time, by_time.id_item) Last INNER JOIN\r\n" +
                        "                         dat_measures dat_measures_1 ON Last.m_id = dat_measures_1.id_measure INNER JOIN\r\n" +
                        "                         dat_item ON dat_measures_1.id_item = dat_item.id_item INNER JOIN\r\n" +
                        "                         dat_device_group ON fn_getRootGroup(dat_item.id_group) = dat_device_group.id_group INNER JOIN\r\n" +
                        "                         dat_device ON dat_device_group.id_device = dat_device.id_device\r\n" +
                        "WHERE        (dat_device.unique_number = @deviceKey) AND (dat_item.addr = @address)", connection)) {
                        command.Parameters.AddWithValue("@address", address);
                        command.Parameters.AddWithValue("@deviceKey", deviceKey);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                deviceType = reader.GetString("s_type");
                                return new ComplexValue {
                                    Value = reader.GetDouble("value"),
                                    State = reader.GetInt16("state"),
                                    Time = reader.GetDateTime("savetime")
                                };
                            }
                        }
                    }
                }

                return null;
            } catch (Exception exc) {
                OutDebugMessage(exc);
                return null;
            }
        }

        /// <summary>
        /// Returns the setpoint of a signal with the highest type, resolving an address-based
        /// setpoint to that signal's current value.
        /// </summary>
        public static List<Tuple<int, double>> GetSetpoints(uint deviceKey, int address) {
            try {
                var result = new List<Tuple<int, double>>();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // ORDER BY type DESC LIMIT 1 keeps only the setpoint with the highest type, so
                    // the list has at most one entry. th_type is the type's numeric value.
                    using (var command = new MySqlCommand("SELECT dat_item_setpoint.value,dat_item_setpoint.is_addr, dat_item_setpoint.type + 0 as th_type FROM dat_item_setpoint " +
                        "  INNER JOIN dat_item ON dat_item_setpoint.id_item = dat_item.id_item " +
                        "  INNER JOIN dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                        "  INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group " +
                        "  INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                        "  WHERE dat_item.addr = @address AND dat_device.unique_number = @deviceKey ORDER BY dat_item_setpoint.type DESC limit 1;")) {
                        command.Connection = connection;
                        command.Parameters.AddWithValue("@address", address);
                        command.Parameters.AddWithValue("@deviceKey", deviceKey);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                var value = reader.GetDouble("value");
                                // When is_addr is set, value holds another signal's address on the
                                // same device, and that signal's last value replaces it, or
                                // double.MinValue when none is found. GetLastValue opens its own
                                // connection, so the reader open here is not disturbed.
                                if (reader.GetInt32("is_addr") > 0) {
                                    var last = GetLastValue((int)deviceKey, Convert.ToInt32(value), out string _);
                                    if (last != null) {
                                        value = last.Value;
                                    } else {
                                        value = double.MinValue;
                                    }
                                }

                                result.Add(new Tuple<int, double>(reader.GetInt32("th_type"), value));
                            }
                        }

                        return result;
                    }
                }
            } catch {
                // Null, not an empty list, so a failed query is not cached as "no setpoints".
                return null;
            }
        }

        /// <summary>
        /// Opens a connection only to run the overload below.
        /// </summary>
        public static List<Setpoint> GetSetpoints(IEnumerable<ItemData> items) {
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                return GetSetpoints(connection, items);
            }
        }

        /// <summary>
        /// Loads every setpoint of the given items on the caller's connection.
        /// </summary>
        public static List<Setpoint> GetSetpoints(MySqlConnection connection, IEnumerable<ItemData> items) {
            var result = new List<Setpoint>();
            // With no items, no query is sent. items is enumerated here and again to build the id
            // list.
            if (items.Count() == 0) {
                return result;
            }

            try {
                // Ids are de-duplicated and inlined, giving text such as '(4,9)'.
                var ids = string.Format("({0})", string.Join(",", items.Select(i => i.Id).Distinct()));
                using (var command = new MySqlCommand("SELECT id_item, (`type`+0) as t_int, (`mode`+0) as m_int, is_addr, `activity`, `value`," +
                    "activity_all,activity_all_bit,use_setpoint_addr,use_setpoint_value FROM dat_item_setpoint WHERE id_item in " + ids + ";", connection)) {
                    using (var reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            var setpoint = new Setpoint {
                                ItemId = reader.GetInt32("id_item"),
                                Type = (AlarmType)reader.GetInt32("t_int"),
                                Mode = (AlarmMode)reader.GetInt32("m_int"),
                                IsAddress = reader.GetBoolean("is_addr")
                            };
                            // NULL optional columns leave the setpoint's default values in place.
                            if (!reader.IsDBNull(reader.GetOrdinal("activity"))) {
                                setpoint.Activity = reader.GetInt32("activity");
                            }

                            if (!reader.IsDBNull(reader.GetOrdinal("activity_all"))) {
                                setpoint.ActivityAll = reader.GetInt32("activity_all");
                            }

                            if (!reader.IsDBNull(reader.GetOrdinal("activity_all_bit"))) {
                                setpoint.ActivityAllBit = reader.GetInt32("activity_all_bit");
                            }

                            if (!reader.IsDBNull(reader.GetOrdinal("use_setpoint_addr"))) {
                                setpoint.UseSetpointAddr = reader.GetInt32("use_setpoint_addr");
                            }

                            if (!reader.IsDBNull(reader.GetOrdinal("use_setpoint_value"))) {
                                setpoint.UseSetpointValue = reader.GetInt32("use_setpoint_value");
                            }

                            setpoint.Value = reader.GetFloat("value");
                            result.Add(setpoint);
                        }
                    }
                }
            } catch (Exception exc) {
                // Errors are logged, and the setpoints read before the error are still returned.
                OutDebugMessage(exc);
            }

            return result;
        }

        /// <summary>
        /// Reads one device whatever its online flag, with registers chosen by mode. It returns
        /// null when the id is unknown or on any error.
        /// </summary>
        public static DeviceInfo GetSingleDevice(uint deviceId, RegisterQueryMode mode) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var table = GetDevices(connection, deviceId)) {
                        foreach (DataRow row in table.Rows) {
                            var device = CreateDevice(row, connection);
                            AddDeviceRedisters(connection, device, mode, GetBlockList(deviceId, connection), GetAbsChangeList(connection));
                            return device;
                        }
                    }

                    return null;
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Loads a device's registers, then applies abs-change settings, group activity and
        /// setpoints to them.
        /// </summary>
        private static void AddDeviceRedisters(MySqlConnection connection, DeviceInfo device, RegisterQueryMode queryMode,
            List<uint> blockList, List<Tuple<uint, double>> abcChangeList) {
            using (var command = new MySqlCommand("SELECT dat_item.*,s_datatype+0 AS item_type,dat_device_group.id_device,dic_group.type +0 AS groupType,dic_group.id_group " +
                " FROM dat_item INNER JOIN " +
                " dic_group ON dat_item.id_group = dic_group.id_group INNER JOIN " +
                " dat_device_group ON fn_GetRootGroup(dic_group.id_group) = dat_device_group.id_group " +
                " WHERE (dat_device_group.id_device = @device)", connection)) {
                command.Parameters.AddWithValue("@device", device.Id);
                // DiagnosticOnly keeps the groups whose type+0 is 1, and any other mode excludes
                // those groups.
                if (queryMode == RegisterQueryMode.DiagnosticOnly) {
                    command.CommandText += " AND (dic_group.type +0=@groupType)";
                    command.Parameters.AddWithValue("@groupType", 1);
                } else {
                    command.CommandText += " AND (dic_group.type +0<>@groupType)";
                    command.Parameters.AddWithValue("@groupType", 1);
                }

                using (var reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        var id = reader.GetUInt32("id_item");
                        // Blocked items are skipped. Contains is a linear search of the block list
                        // for every row.
                        if (!blockList.Contains(id)) {
                            var item = new ItemData {
                                Min = reader.GetFloat("min"),
                                Max = reader.GetFloat("max"),
                                Id = id,
                                UniqueDeviceId = device.UniqueId,
                                GroupId = reader.GetUInt32("id_group"),
                                DeviceId = device.Id,
                                A = reader.GetFloat("scale_A"),
                                B = reader.GetFloat("scale_B"),
                                OpcName = reader.GetString("s_iecname"),
                                Address = reader.GetUInt32("addr"),
                                DataType = (DataType)reader.GetInt32("item_type"),
                                GroupType = (GroupType)reader.GetInt32("groupType")
                            };
                            // create_message is read only when the result has that column.
                            if (reader.HasColumn("create_message")) {
                                item.CreateMessage = reader.GetInt16("create_message") > 0;
                            }

                            device.Registers.Add(item);
                        }
                    }
                }
            }

            // Registers with an entry in dat_item_settings get its abs_change, and the others keep
            // their default.
            foreach (var pair in device.Registers.Join(abcChangeList, a => a.Id, b => b.Item1, (a, b) => new { Item = a, Setting = b })) {
                pair.Item.AbsChange = pair.Setting.Item2;
            }

            // Both calls run after the reader above has closed, on the same connection.
            AddDeviceGroupSettings(device, connection);
            device.Setpoints.AddRange(GetSetpoints(connection, device.Registers));
        }

        /// <summary>
        /// Builds a DeviceInfo from a row produced by GetDevices and adds the device's attributes
        /// to it.
        /// </summary>
        private static DeviceInfo CreateDevice(DataRow data, MySqlConnection connection) {
            double timeOffset = 0;
            // A NULL time_offset becomes 0. rate is read as whole seconds, so a rate of 5 gives a
            // ReadSpan of 5 seconds.
            if (data["time_offset"] != null && data["time_offset"] != DBNull.Value) {
                timeOffset = Convert.ToDouble(data["time_offset"]);
            }

            var device = new DeviceInfo {
                Id = Convert.ToUInt32(data["id_device"]),
                UniqueId = Convert.ToUInt32(data["unique_number"]),
                Address = Convert.ToByte(data["addr"]),
                TimeOffset = timeOffset,
                ReadSpan = TimeSpan.FromSeconds(Convert.ToInt32(data["rate"])),
                Type = data["s_type"] as string,
                Title = data["s_name"] as string
            };
            // For a repeated attribute id the first value read is kept.
            foreach (var attribute in AttributesByDevice(device.Id, connection)) {
                if (!device.Attributes.ContainsKey(attribute.Key)) {
                    device.Attributes.Add(attribute.Key, attribute.Value);
                }
            }

            return device;
        }

        /// <summary>
        /// Returns the blob stored under key, or null when there is no row or on error.
        /// </summary>
        public static byte[] GetStoredData(string key) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("select data from data_store where `key`=@key", connection)) {
                        command.Parameters.AddWithValue("@key", key);
                        using (var table = new DataTable()) {
                            table.Load(command);
                            if (table.Rows.Count > 0) {
                                return table.Rows[0]["data"] as byte[];
                            }
                        }
                    }

                    return null;
                }
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Returns the hashcode stored under key, or an empty string when there is no row or on
        /// error.
        /// </summary>
        public static string GetStoredDataHash(string key) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("select hashcode from data_store where `key`=@key", connection)) {
                        command.Parameters.AddWithValue("@key", key);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                return reader.GetString("hashcode");
                            }
                        }
                    }

                    return string.Empty;
                }
            } catch {
                return string.Empty;
            }
        }

        /// <summary>
        /// Extension method for any IDataRecord. Column names are compared case-insensitively with
        /// the invariant culture, so 'Caller' matches 'caller'.
        /// </summary>
        public static bool HasColumn(this IDataRecord reader, string columnName) {
            for (var i = 0; i < reader.FieldCount; i++) {
                if (reader.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tells whether a signal's history inside the window reaches back at least days before to.
        /// Errors reach the caller.
        /// </summary>
        public static bool HasDaysInRange(ushort address, uint deviceKey, DateTime from, DateTime to, double days) {
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand("SELECT min(dat_measures.savetime) FROM dat_measures INNER JOIN dat_item " +
                    " ON dat_measures.id_item = dat_item.id_item " +
                    " INNER JOIN dic_group " +
                    " ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                    " INNER JOIN dat_device_group " +
                    " ON dat_device_group.id_group = dic_group.id_group " +
                    " INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                    " WHERE(dat_item.addr=@address) AND (dat_device.unique_number=@deviceKey) AND (dat_measures.savetime>@from) AND (dat_measures.savetime<@to)", connection)) {
                    command.Parameters.AddWithValue("@address", address);
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    command.Parameters.AddWithValue("@from", from);
                    command.Parameters.AddWithValue("@to", to);
                    var result = command.ExecuteScalar();
                    if (result != null && result != DBNull.Value) {
                        // span runs from the earliest measurement in the open window to to. With
                        // the earliest 3.5 days before to, days 3 gives true and days 4 gives
                        // false.
                        var span = to - (DateTime)result;
                        return span.TotalDays >= days;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Compresses the whole buffer in zlib format with Ionic.Zlib.
        /// </summary>
        public static byte[] Compress(byte[] data) {
            return ZlibStream.CompressBuffer(data);
        }

        /// <summary>
        /// Normalises a block so that large payloads are stored zlib-compressed, updating archived
        /// to match.
        /// </summary>
        public static byte[] Repack(byte[] data, ref int archived) {
            if (!RepackNeeded) {
                return data;
            }

            var original = archived;
            try {
                var raw = data;
                // An archived value above zero means data is deflate-compressed and must be
                // expanded before its size is checked.
                if (archived > 0) {
                    raw = JalvaRel.Data.CompressionUtils.DecompressDeflateStream(data);
                } else {
                    raw = data;
                }

                // Below 1024 uncompressed bytes the input is returned as it was, compressed or
                // not, and archived is unchanged; for example, 800 raw bytes stored with archived
                // 0 stay as they were.
                if (raw.Length < 1024) {
                    return data;
                }

                // Larger payloads, such as 5000 raw bytes, are always compressed again and flagged
                // with archived = 1.
                archived = 1;
                return Compress(raw);
            } catch {
                // A failed decompression or compression restores archived and returns the original
                // input.
                archived = original;
                return data;
            }
        }

        /// <summary>
        /// Stores one parameter blob per device, channel and type, updating before inserting.
        /// Errors reach the caller.
        /// </summary>
        public static void SaveDeviceParameter(uint deviceId, int channel, int type, DateTime savetime, byte[] data) {
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var update = new MySqlCommand("UPDATE dat_device_channel_parameters SET savetime = @savetime,data =@data " +
                    "WHERE id_device = @id_device AND channel = @channel AND type = @type", connection)) {
                    update.Parameters.AddWithValue("@savetime", savetime);
                    update.Parameters.AddWithValue("@data", data);
                    update.Parameters.AddWithValue("@id_device", deviceId);
                    update.Parameters.AddWithValue("@channel", channel);
                    update.Parameters.AddWithValue("@type", type);
                    if (update.ExecuteNonQuery() > 0) {
                        return;
                    }
                }

                using (var insert = new MySqlCommand("insert into dat_device_channel_parameters (id_device,channel,type,savetime,data) " +
                    "values (@id_device,@channel,@type,@savetime,@data)", connection)) {
                    insert.Parameters.AddWithValue("@savetime", savetime);
                    insert.Parameters.AddWithValue("@data", data);
                    insert.Parameters.AddWithValue("@id_device", deviceId);
                    insert.Parameters.AddWithValue("@channel", channel);
                    insert.Parameters.AddWithValue("@type", type);
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Appends one block to dat_signals, returning false after logging any error.
        /// </summary>
        public static bool SaveSignal(uint id_device, DateTime saveTime, DateTime startTime, int type, int archived, byte[] data, bool repack) {
            try {
                // Only types below 65535 are repacked, and only when repack is true. The size
                // column records the length after repacking.
                if (type < 65535 && repack) {
                    data = Repack(data, ref archived);
                }

                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var insert = new MySqlCommand("INSERT INTO dat_signals (id_device, starttime, savetime, `type`, size, archived, `value`) " +
                        "VALUES (@ID_DEVICE, @STARTTIME, @SAVETIME, @TYPE, @SIZE, @ARCHIVED, @VALUE)", connection)) {
                        insert.Parameters.AddWithValue("@ID_DEVICE", id_device);
                        insert.Parameters.AddWithValue("@STARTTIME", startTime);
                        insert.Parameters.AddWithValue("@SAVETIME", saveTime);
                        insert.Parameters.AddWithValue("@TYPE", type);
                        insert.Parameters.AddWithValue("@SIZE", data.Length);
                        insert.Parameters.AddWithValue("@ARCHIVED", archived);
                        insert.Parameters.AddWithValue("@VALUE", data);
                        insert.ExecuteNonQuery();
                        return true;
                    }
                }
            } catch (Exception exc) {
                OutDebugMessage(exc);
                return false;
            }
        }

        /// <summary>
        /// Deletes the key first and then inserts on a new connection. DropStoredData ignores its
        /// own errors, and the two steps are not one transaction.
        /// </summary>
        public static void SetStoredData(string key, byte[] data, string name) {
            DropStoredData(key);
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var insert = new MySqlCommand("insert into data_store (data_store.key,data_store.data,data_store.name) " +
                    "values (@key,@data,@name)", connection)) {
                    insert.Parameters.AddWithValue("@key", key);
                    insert.Parameters.AddWithValue("@data", data);
                    insert.Parameters.AddWithValue("@name", name);
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Reports whether a connection can be opened with the current connection string.
        /// </summary>
        public static bool TryConnect() {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    return true;
                }
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the name of the group with this channel under the device's root group. An empty
        /// name or no row gives null, and errors reach the caller.
        /// </summary>
        public static string TryGetChannelName(uint deviceKey, int channel) {
            using (var connection = new MySqlConnection(connectionString)) {
                connection.Open();
                using (var command = new MySqlCommand("SELECT  dic_group.s_name FROM dat_device_group INNER JOIN dic_group " +
                    " ON dat_device_group.id_group = fn_getRootGroup(dic_group.id_group) " +
                    " INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                    " WHERE (dic_group.channel =@channel) and (dat_device.unique_number = @deviceKey) LIMIT 1", connection)) {
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    command.Parameters.AddWithValue("@channel", channel);
                    var name = command.ExecuteScalar() as string;
                    if (!string.IsNullOrEmpty(name)) {
                        return name;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Adds a GroupActivity for every group of the device whose GROUP_ACTIVITY setting parses.
        /// Errors are logged, and the activities already added are kept.
        /// </summary>
        private static void AddDeviceGroupSettings(DeviceInfo device, MySqlConnection connection) {
            try {
                using (var command = new MySqlCommand("SELECT STRAIGHT_JOIN dat_group_settings.id_group,dat_group_settings.s_value " +
                    " FROM dat_group_settings INNER JOIN dic_group " +
                    " ON fn_GetRootGroup(dat_group_settings.id_group) = dic_group.id_group " +
                    " INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group " +
                    " INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                    " WHERE (dat_device.id_device = @deviceId) AND (dat_group_settings.s_key=@sKey)", connection)) {
                    command.Parameters.AddWithValue("@deviceId", device.Id);
                    command.Parameters.AddWithValue("@sKey", G_S_GROUP_ACTIVITY);
                    using (var reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            // A value that does not parse is skipped, and each added activity
                            // keeps its own group id.
                            if (TryGetGroupActivity(reader.GetString("s_value"), out GroupActivityValue activity)) {
                                device.GroupActivity.Add(new GroupActivity(activity, reader.GetUInt32("id_group")));
                            }
                        }
                    }
                }
            } catch (Exception exc) {
                OutDebugMessage(exc);
            }
        }

        /// <summary>
        /// Parses a group activity setting, reporting success through its return value.
        /// </summary>
        private static bool TryGetGroupActivity(string text, out GroupActivityValue result) {
            result = new GroupActivityValue();
            try {
                // The format is 'address;value' with an optional third field. '12;1;<>' gives
                // address 12, value 1 and NotEqual; any other third field gives Equal, and '12;1'
                // leaves Type at its default.
                var parts = text.Split(';');
                if (parts.Length > 1) {
                    result.Address = Convert.ToUInt16(parts[0]);
                    result.Value = Convert.ToUInt16(parts[1]);
                    if (parts.Length > 2) {
                        if (parts[2] == "<>") {
                            result.Type = GroupActivityType.NotEqual;
                        } else {
                            result.Type = GroupActivityType.Equal;
                        }
                    }

                    return true;
                }

                // Fewer than two fields, text that is not numeric, or numbers above 65535 all give
                // false.
                return false;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Deletes every history row of the item in dat_measures. Errors reach the caller.
        /// </summary>
        private static void DeleteMeasure(uint id, MySqlConnection connection) {
            using (var command = new MySqlCommand("DELETE FROM dat_measures WHERE id_item = @idItem", connection)) {
                command.Parameters.AddWithValue("@idItem", id);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the abs_change of every item that has one in dat_item_settings. Errors give an
        /// empty list, so no register gets an abs_change.
        /// </summary>
        private static List<Tuple<uint, double>> GetAbsChangeList(MySqlConnection connection) {
            try {
                var result = new List<Tuple<uint, double>>();
                using (var command = new MySqlCommand("select * from dat_item_settings", connection)) {
                    using (var reader = command.ExecuteReader()) {
                        while (reader.Read()) {
                            result.Add(new Tuple<uint, double>(reader.GetUInt32("id_item"), reader.GetDouble("abs_change")));
                        }
                    }
                }

                return result;
            } catch {
                return new List<Tuple<uint, double>>();
            }
        }

        /// <summary>
        /// Finds the invoker id for a custom variable's four keys, or null when no invoker has been
        /// created yet.
        /// </summary>
        private static uint? GetInvokerId(MySqlConnection connection, uint key_0, uint key_1, uint key_2, string key_string) {
            using (var command = new MySqlCommand("select id_invoker from custom_variable_invoker " +
                "where key_0=@key_0 and key_1=@key_1 and key_2=@key_2 and key_string=@key_string limit 1;", connection)) {
                command.Parameters.AddWithValue("@key_0", key_0);
                command.Parameters.AddWithValue("@key_1", key_1);
                command.Parameters.AddWithValue("@key_2", key_2);
                command.Parameters.AddWithValue("@key_string", key_string);
                using (var reader = command.ExecuteReader()) {
                    while (reader.Read()) {
                        return reader.GetUInt32("id_invoker");
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Creates an invoker row and returns its id from LastInsertedId, narrowed to uint.
        /// </summary>
        private static uint InsertInvokerId(MySqlConnection connection, uint key_0, uint key_1, uint key_2, string key_string) {
            using (var command = new MySqlCommand("insert into custom_variable_invoker (key_0,key_1,key_2,key_string) " +
                "values (@key_0,@key_1,@key_2,@key_string)", connection)) {
                command.Parameters.AddWithValue("@key_0", key_0);
                command.Parameters.AddWithValue("@key_1", key_1);
                command.Parameters.AddWithValue("@key_2", key_2);
                command.Parameters.AddWithValue("@key_string", key_string);
                command.ExecuteNonQuery();
                return (uint)command.LastInsertedId;
            }
        }

        /// <summary>
        /// Reads the stored values of one custom variable within an inclusive time window.
        /// </summary>
        public static List<JalvaRel.Data.ISignalValue> GetCustomVariableHistory(uint key_0, uint key_1, uint key_2, string key_string,
            DateTime from, DateTime to, int? limit = null, bool throwError = false) {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    var result = new List<JalvaRel.Data.ISignalValue>();
                    var invokerId = GetInvokerId(connection, key_0, key_1, key_2, key_string);
                    if (invokerId.HasValue) {
                        var sql = "select value, savetime from custom_variable_storage " +
                            "where id_invoker=@id_invoker and savetime>=@from and savetime<=@to";
                        // With a limit, the newest rows up to that limit come back newest first;
                        // without one, every row comes back oldest first. limit is an int, so only
                        // digits go into the SQL.
                        if (limit.HasValue) {
                            sql += string.Format(" order by savetime desc limit {0}", limit);
                        } else {
                            sql += " order by savetime";
                        }

                        using (var command = new MySqlCommand(sql, connection)) {
                            command.Parameters.AddWithValue("@id_invoker", invokerId.Value);
                            command.Parameters.AddWithValue("@from", from);
                            command.Parameters.AddWithValue("@to", to);
                            using (var reader = command.ExecuteReader()) {
                                while (reader.Read()) {
                                    result.Add(new HistoryItem {
                                        Time = reader.GetDateTime("savetime"),
                                        Value = reader.GetDouble("value")
                                    });
                                }
                            }
                        }
                    }

                    return result;
                }
            } catch (Exception exc) {
                // throwError rethrows to the caller. Otherwise errors give an empty list, the same
                // as for an unknown invoker.
                if (throwError) {
                    throw exc;
                }

                return new List<JalvaRel.Data.ISignalValue>();
            }
        }

        /// <summary>
        /// Stores a custom variable value with an expiry time and sometimes starts the cleanup of
        /// expired values.
        /// </summary>
        public static void SetCustomVariable(uint key_0, uint key_1, uint key_2, string key_string, float value,
            DateTime time, DateTime lifespan, bool singleValue) {
            try {
                var now = DateTime.Now;
                // lifespan is clamped: one that has already passed becomes one day from now, and
                // one more than 365 days ahead becomes exactly 365 days ahead; anything in between
                // is kept.
                if (lifespan < now) {
                    lifespan = now.AddDays(1);
                } else if (lifespan > now.AddDays(365)) {
                    lifespan = now.AddDays(365);
                }

                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // The invoker row is looked up by its four keys and created when it is
                    // missing.
                    var invokerId = GetInvokerId(connection, key_0, key_1, key_2, key_string);
                    if (!invokerId.HasValue) {
                        invokerId = InsertInvokerId(connection, key_0, key_1, key_2, key_string);
                    }

                    // singleValue removes the invoker's earlier values, so only the new value
                    // remains.
                    if (singleValue) {
                        using (var delete = new MySqlCommand("delete from custom_variable_storage where id_invoker=@id_invoker", connection)) {
                            delete.Parameters.AddWithValue("@id_invoker", invokerId.Value);
                            delete.ExecuteNonQuery();
                        }
                    }

                    // REPLACE removes any row that conflicts on a unique key and then inserts the
                    // new one.
                    using (var replace = new MySqlCommand("replace into custom_variable_storage (id_invoker,value,savetime,lifespan) " +
                        "values (@id_invoker,@value,@savetime,@lifespan)", connection)) {
                        replace.Parameters.AddWithValue("@id_invoker", invokerId.Value);
                        replace.Parameters.AddWithValue("@value", value);
                        replace.Parameters.AddWithValue("@savetime", time);
                        replace.Parameters.AddWithValue("@lifespan", lifespan);
                        replace.ExecuteNonQuery();
                    }
                }

                // At most once an hour, and never while one is running, a background task deletes
                // expired values. The start time is set here and again when the task ends, so the
                // next hour is counted from the end of the task.
                lock (customVariableClearLock) {
                    if ((DateTime.Now - lastCustomStorageCleanup).TotalMinutes > 60 && !isCleanup) {
                        lastCustomStorageCleanup = DateTime.Now;
                        isCleanup = true;
                        Task.Factory.StartNew(CleanupCustomStorage);
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Deletes every custom value whose lifespan has passed, with a timeout of 1000 seconds.
        /// </summary>
        private static void CleanupCustomStorage() {
            try {
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("DELETE From custom_variable_storage " +
                        "where  custom_variable_storage.id_invoker>0 and lifespan<@lifespan", connection)) {
                        command.CommandTimeout = 1000;
                        command.Parameters.AddWithValue("@lifespan", DateTime.Now);
                        command.ExecuteNonQuery();
                    }
                }
            } catch {
            } finally {
                // This runs even after an error, so a failed cleanup still releases isCleanup and
                // the next attempt can start an hour later.
                lastCustomStorageCleanup = DateTime.Now;
                isCleanup = false;
            }
        }

        /// <summary>
        /// Reads every id in dat_item_block. Errors give an empty list, so no register is blocked.
        /// </summary>
        private static List<uint> GetBlockList(uint? deviceId, MySqlConnection connection) {
            try {
                var result = new List<uint>();
                using (var signalsCmd = new MySqlCommand("select id_item from dat_item_block", connection)) {
                    using (var reader = signalsCmd.ExecuteReader()) {
                        while (reader.Read()) {
                            result.Add(reader.GetUInt32("id_item"));
                        }
                    }
                }

                return result;
            } catch {
                return new List<uint>();
            }
        }

        /// <summary>
        /// Writes the exception with its stack trace to the server log as a data-read error.
        /// </summary>
        private static void OutDebugMessage(Exception exc) {
            ServerLog.Instance.Write("SQL Commands: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        }

        /// <summary>
        /// Inserts an open alarm message and returns its id from LastInsertedId. The type is stored
        /// as its integer value, and errors reach the caller.
        /// </summary>
        public static long AddMessage(DateTime time, uint signalId, AlarmObject type) {
            using (var conn = new MySqlConnection(connectionString)) {
                conn.Open();
                using (var insert = new MySqlCommand("insert into alarm_message " +
                    "(id_obj,type_obj,date_start) values (@signalId,@type,@started)")) {
                    insert.Connection = conn;
                    insert.Parameters.AddWithValue("@signalId", signalId);
                    insert.Parameters.AddWithValue("@type", (int)type);
                    insert.Parameters.AddWithValue("@started", time);
                    insert.ExecuteScalar();
                    return insert.LastInsertedId;
                }
            }
        }

        /// <summary>
        /// Adds a state to an alarm message and returns the new state id. The value is narrowed to
        /// float before it is inserted.
        /// </summary>
        public static long AddState(long messageId, DateTime time, double value, int state) {
            using (var conn = new MySqlConnection(connectionString)) {
                conn.Open();
                using (var insert = new MySqlCommand("insert into alarm_state " +
                    " (id_message,savetime,value,state) values " +
                    "(@id_message,@savetime,@value,@state)", conn)) {
                    insert.Parameters.AddWithValue("@id_message", messageId);
                    insert.Parameters.AddWithValue("@savetime", time);
                    insert.Parameters.AddWithValue("@value", System.Convert.ToSingle(value));
                    insert.Parameters.AddWithValue("@state", state);
                    insert.ExecuteNonQuery();
                    return insert.LastInsertedId;
                }
            }
        }

        /// <summary>
        /// Adds a condition to an alarm state and returns its id.
        /// </summary>
        public static long AddStateCondition(long stateId, string condition, int state, string caller) {
            long id = 0;
            using (var conn = new MySqlConnection(connectionString)) {
                conn.Open();
                using (var insert = new MySqlCommand("insert into alarm_state_condition " +
                    " (id_state,description,state) values (@id_state,@description,@state)")) {
                    insert.Connection = conn;
                    insert.Parameters.AddWithValue("@id_state", stateId);
                    insert.Parameters.AddWithValue("@state", state);
                    insert.Parameters.AddWithValue("@description", condition);
                    insert.ExecuteScalar();
                    id = insert.LastInsertedId;
                    if (!string.IsNullOrEmpty(caller)) {
                        // caller is set by a second statement whose errors are dropped, so the
                        // condition id is returned even when that update fails.
                        UpdateConditionCaller(conn, caller, id);
                    }
                }
            }

            return id;
        }

        /// <summary>
        /// Sets the caller of a condition on the given open connection. Errors are dropped.
        /// </summary>
        public static void UpdateConditionCaller(MySqlConnection connection, string caller, long conditionId) {
            try {
                using (var update = new MySqlCommand("update alarm_state_condition set caller=@caller where id=@id", connection)) {
                    update.Parameters.AddWithValue("@caller", caller);
                    update.Parameters.AddWithValue("@id", conditionId);
                    update.ExecuteNonQuery();
                }
            } catch {
            }
        }

        /// <summary>
        /// Changes the state of one condition. Errors reach the caller.
        /// </summary>
        public static void ChangeConditionState(long conditionId, int state) {
            using (var conn = new MySqlConnection(connectionString)) {
                conn.Open();
                using (var insert = new MySqlCommand("update alarm_state_condition set state=@state where id=@id")) {
                    insert.Connection = conn;
                    insert.Parameters.AddWithValue("@id", conditionId);
                    insert.Parameters.AddWithValue("@state", state);
                    insert.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Closes every open message for this object and type by setting date_end. type_obj+0
        /// compares the column as a number.
        /// </summary>
        public static void FinalizeMessage(DateTime time, uint signalId, AlarmObject type) {
            using (var conn = new MySqlConnection(connectionString)) {
                conn.Open();
                using (var update = new MySqlCommand("update alarm_message set date_end=@time " +
                    "where (type_obj+0=@type) and (date_end is null) " +
                    "and (id_obj=@signalId);")) {
                    update.Connection = conn;
                    update.Parameters.AddWithValue("@signalId", signalId);
                    update.Parameters.AddWithValue("@type", type);
                    update.Parameters.AddWithValue("@time", time);
                    update.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns one row per state of every open message of the given type, limited to states
        /// saved after moreThan.
        /// </summary>
        public static DataTable GetAllNotFimalized(DateTime moreThan, AlarmObject type) {
            var dt = new DataTable();
            using (var conn = new MySqlConnection(connectionString)) {
                conn.Open();
                using (var cmd = new MySqlCommand("SELECT alarm_message.date_start,alarm_message.id_obj,alarm_state.id_message, " +
                    "alarm_state.id AS id_state, alarm_state.savetime, alarm_state.value, alarm_state.state " +
                    " FROM alarm_state INNER JOIN " +
                    " alarm_message ON alarm_state.id_message = alarm_message.id " +
                    " WHERE (alarm_message.date_end IS NULL) AND (alarm_state.savetime > @minSaveTime) " +
                    "and (alarm_message.type_obj+0=@type)")) {
                    cmd.Connection = conn;
                    cmd.Parameters.AddWithValue("@type", (int)type);
                    cmd.Parameters.AddWithValue("@minSaveTime", moreThan);
                    dt.Load(cmd);
                }
            }

            return dt;
        }

        /// <summary>
        /// Marks all diagnostic rows of a device channel with rule_key -1 and the given state.
        /// GetExpertStatesByObject then skips them, and InsertDiagState deletes them.
        /// </summary>
        public static void UpdateDiagState(uint deviceKey, int channel, int state) {
            using (var conn = new MySqlConnection(connectionString)) {
                conn.Open();
                using (var cmd = new MySqlCommand("update diag_result_state set rule_key=-1, state=@state " +
                    "where device_unique_key=@device_unique_key and channel=@channel;")) {
                    cmd.Connection = conn;
                    cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                    cmd.Parameters.AddWithValue("@state", state);
                    cmd.Parameters.AddWithValue("@channel", channel);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Lists (device key, state, channel) for an object. rule_key &gt;= 0 excludes the rows
        /// that UpdateDiagState marked.
        /// </summary>
        public static List<Tuple<uint, int, uint>> GetExpertStatesByObject(uint idObject) {
            try {
                var result = new List<Tuple<uint, int, uint>>();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var cmd = new MySqlCommand("SELECT " +
                        "device_unique_key, state, channel " +
                        "FROM diag_result_state " +
                        "WHERE id_object=@idObject and rule_key>=0", connection)) {
                        cmd.Parameters.AddWithValue("@idObject", idObject);
                        using (var reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                result.Add(new Tuple<uint, int, uint>(
                                    reader.GetUInt32("device_unique_key"),
                                    reader.GetInt32("state"),
                                    reader.GetUInt32("channel")));
                            }
                        }
                    }
                }

                return result;
            } catch {
                return new List<Tuple<uint, int, uint>>();
            }
        }

        /// <summary>
        /// Clears two of the table flags, so the next CheckMessageInfoTable and
        /// CheckMonitoringTable calls run their DDL again.
        /// </summary>
        public static void Reset() {
            canAppendMessageInfo = false;
            canAppendMonitoring = false;
        }

        /// <summary>
        /// Makes sure alarm_message_info exists with an info column, and caches that result.
        /// </summary>
        public static void CheckMessageInfoTable() {
            // Probes for the info column by selecting it; an error means the column is missing.
            bool ExistsColumn(MySqlConnection connection) {
                try {
                    using (var command = new MySqlCommand("select info from alarm_message_info limit 1",
                        connection)) {
                        command.ExecuteNonQuery();
                        return true;
                    }
                } catch {
                    return false;
                }
            }

            try {
                if (canAppendMessageInfo) {
                    return;
                }

                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("CREATE TABLE IF NOT EXISTS alarm_message_info (" +
                        "  id_message int(10) UNSIGNED NOT NULL," +
                        "  device_key int(11) UNSIGNED NOT NULL," +
                        "  state int(11) NOT NULL," +
                        "  channel int(11) NOT NULL," +
                        "  time timestamp NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP," +
                        "  INDEX FK_IX_alarm_message_info_alarm_message_id (id_message)," +
                        "  INDEX IX_alarm_message_info (device_key,channel, time)," +
                        "  CONSTRAINT FK_alarm_message_info_alarm_message_id FOREIGN KEY (id_message)" +
                        "  REFERENCES alarm_message (id) ON DELETE CASCADE ON UPDATE NO ACTION" +
                        "  )" +
                        "  ENGINE = INNODB " +
                        "CHARACTER SET utf8 " +
                        "COLLATE utf8_unicode_ci;",
                        connection)) {
                        command.ExecuteNonQuery();
                    }

                    if (ExistsColumn(connection)) {
                        canAppendMessageInfo = true;
                        return;
                    }

                    // Runs only when the probe failed. It adds info and switches the table's row
                    // format to COMPRESSED.
                    using (var command = new MySqlCommand("ALTER TABLE alarm_message_info " +
                        " ADD COLUMN IF NOT EXISTS info LONGTEXT DEFAULT NULL AFTER time," +
                        "  ROW_FORMAT = COMPRESSED;", connection)) {
                        command.ExecuteNonQuery();
                    }

                    canAppendMessageInfo = true;
                }
            } catch {
                // A failure leaves the flag false, so the next call checks again.
                canAppendMessageInfo = false;
            }
        }

        /// <summary>
        /// Sets the info of the one entry that matches message, device, state, channel and time
        /// exactly. When no row matches, nothing is written.
        /// </summary>
        public static void UpdateMessageInfo(uint messageId, int state, uint deviceKey, DateTime time, int channel, string info) {
            try {
                CheckMessageInfoTable();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    using (var command = new MySqlCommand("update alarm_message_info set info=@info" +
                        " where id_message=@id_message" +
                        " and device_key=@device_key and state=@state and channel=@channel" +
                            " and time=@time", connection)) {
                        command.Parameters.AddWithValue("@id_message", messageId);
                        command.Parameters.AddWithValue("@device_key", deviceKey);
                        command.Parameters.AddWithValue("@state", state);
                        command.Parameters.AddWithValue("@channel", channel);
                        command.Parameters.AddWithValue("@time", time);
                        // An empty or null info is stored as NULL.
                        if (string.IsNullOrEmpty(info)) {
                            command.Parameters.AddWithValue("@info", null);
                        } else {
                            command.Parameters.AddWithValue("@info", info);
                        }

                        if (command.ExecuteNonQuery() > 0) {
                            return;
                        }
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Adds an info entry for a message channel unless the newest entry already has the same
        /// state.
        /// </summary>
        public static void AppendMessageInfo(uint messageId, int state, uint deviceKey, DateTime time, int channel,
            JalvaRel.Reporting.SavedReport info, uint objectId) {

            // Loads the current report of the object through Diagnostic.SqlCommands.LoadReport.
            // Errors give null, and the info that was passed in is then used.
            JalvaRel.Reporting.Report TryLoadCurrentReport(uint currentReportObjectId) {
                try {
                    return Diagnostic.SqlCommands.LoadReport(new List<uint>() { currentReportObjectId });
                } catch {
                    return null;
                }
            }

            try {
                CheckMessageInfoTable();
                using (var connection = new MySqlConnection(connectionString)) {
                    connection.Open();
                    // The newest entry for this message, device and channel is compared with
                    // state. With states 2, 2, 3 in a row, only the entries for 2 and 3 are
                    // written.
                    using (var command = new MySqlCommand("select state from alarm_message_info" +
                        " where id_message=@id_message" +
                        " and device_key=@device_key" +
                        " and channel=@channel" +
                        " order by time desc limit 1", connection)) {
                        command.Parameters.AddWithValue("@id_message", messageId);
                        command.Parameters.AddWithValue("@device_key", deviceKey);
                        command.Parameters.AddWithValue("@channel", channel);
                        using (var reader = command.ExecuteReader()) {
                            while (reader.Read()) {
                                var number = reader.GetInt32("state");
                                if (number == state) {
                                    return;
                                }
                            }
                        }
                    }

                    using (var command = new MySqlCommand("insert into alarm_message_info" +
                        " (id_message,device_key,state," +
                        "channel,time,info)" +
                        " values (" +
                        "@id_message,@device_key,@state,@channel,@time,@info)",
                        connection)) {
                        command.Parameters.AddWithValue("@id_message", messageId);
                        command.Parameters.AddWithValue("@device_key", deviceKey);
                        command.Parameters.AddWithValue("@state", state);
                        command.Parameters.AddWithValue("@channel", channel);
                        command.Parameters.AddWithValue("@time", time);
                        if (info == null) {
                            command.Parameters.AddWithValue("@info", null);
                        } else {
                            JalvaRel.Reporting.Report currentReport = null;
                            // With IncludeAllDevicesInReport set, the info is rebuilt from the
                            // object's current report. If loading or converting fails, the info
                            // that was passed in is stored instead.
                            if (ServerVariables.Factory.IncludeAllDevicesInReport) {
                                currentReport = TryLoadCurrentReport(objectId);
                            }

                            if (currentReport != null) {
                                var currentSavedReport = ConvertToSavedReport(currentReport, objectId);
                                if (currentSavedReport != null) {
                                    info = currentSavedReport;
                                }
                            }

                            // The report is stored as its serialised string.
                            command.Parameters.AddWithValue("@info", info.StringSerializeAs<JalvaRel.Reporting.SavedReport>());
                        }

                        command.ExecuteNonQuery();
                    }
                }
            } catch {
            }
        }

        /// <summary>
        /// Flattens the object's parts of a full report into one SavedReport with consecutive
        /// element orders.
        /// </summary>
        private static JalvaRel.Reporting.SavedReport ConvertToSavedReport(JalvaRel.Reporting.Report full, uint objectId) {
            try {
                int x = 0;
                var result = new JalvaRel.Reporting.SavedReport { Elements = new JalvaRel.Reporting.ReportElementCollection() };
                // Parts are grouped by device key, and the groups are ordered by their highest
                // element Order.
                foreach (var part in full.Parts.Where(p => p.ObjectId == objectId && p.Elements.Count > 0)
                    .GroupBy(i => i.DeviceKey).OrderBy(p => p.SelectMany(g => g.Elements).Max(e => e.Order))) {
                    var elements = part.SelectMany(s => s.Elements).OrderBy(i => i.Order);
                    int c = int.MinValue;
                    foreach (var el in elements) {
                        // Numbering continues across groups, and equal orders within a group share
                        // a number. Groups A {5, 5, 9} and B {2} are taken as B then A and become
                        // 1, then 2, 2, 3. The elements of the full report are changed in place.
                        if (c != el.Order) {
                            x = x + 1;
                        }

                        c = el.Order;
                        el.Order = x;
                        result.Elements.Add(el);
                    }
                }

                return result;
            } catch {
                // Any error gives null, and the caller then keeps its own info.
                return null;
            }
        }

        /// <summary>
        /// Reads every condition of every open alarm message. Errors reach the caller.
        /// </summary>
        public static List<StateCondition> GetNotFinalizedConditions() {
            var result = new List<StateCondition>();
            using (var cn = new MySqlConnection(connectionString)) {
                cn.Open();
                using (var query = new MySqlCommand("SELECT alarm_state_condition.* " +
                    " FROM    alarm_state_condition " +
                    " INNER JOIN alarm_state " +
                    " ON alarm_state_condition.id_state = alarm_state.id " +
                    " INNER JOIN alarm_message " +
                    " ON alarm_state.id_message = alarm_message.id " +
                    " WHERE  alarm_message.date_end is NULL", cn)) {
                    using (var rt = query.ExecuteReader()) {
                        while (rt.Read()) {
                            var item = new StateCondition {
                                StateId = rt.GetInt32("id_state"),
                                Id = rt.GetInt32("id"),
                                Description = rt.GetString("description"),
                                State = rt.GetInt32("state"),
                            };
                            // caller is optional: a missing column or a NULL value leaves Caller
                            // unset.
                            if (rt.HasColumn("caller")) {
                                if (!rt.IsNull("caller")) {
                                    item.Caller = rt.GetString("caller");
                                }
                            }

                            result.Add(item);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Decides whether a measurement is too close to the last one to be worth writing to
        /// history.
        /// </summary>
        private static bool SkipNeeded(uint id, double value, MySqlConnection connection,
            double absChange) {
            try {
                var i = ValueCache.Instance.GetValue(id);
                if (i != null) {
                    // Values are compared as floats. With absChange 0.5 and a cached 10.0, a value
                    // of 10.3 is skipped unless the last database write is more than three hours
                    // old, while 10.6 is written.
                    if (Math.Abs((float)i.Value - (float)value) > absChange) {
                        // IsWritedInDb is called whenever the answer is to write, before the write
                        // itself happens.
                        i.IsWritedInDb();
                        return false;
                    }

                    if (DateTime.Now - i.LastDBTime > TimeSpan.FromHours(3)) {
                        i.IsWritedInDb();
                        return false;
                    }

                    return true;
                }

                // Without a cache entry the online row is compared instead. AddMeasure updates
                // that row even for skipped values, so its savetime is the time of the last
                // received value.
                using (var select = new MySqlCommand("select value, savetime " +
                    " from dat_measures_online " +
                    "where (id_item=@ID_ITEM) order by savetime desc limit 1;", connection)) {
                    select.Parameters.AddWithValue("@ID_ITEM", id);
                    using (var dataReader = select.ExecuteReader()) {
                        while (dataReader.Read()) {
                            var dbValue = dataReader.GetFloat("value");
                            var dbTime = dataReader.GetDateTime("savetime");
                            if (Math.Abs(dbValue - (float)value) > absChange) {
                                return false;
                            }

                            if (DateTime.Now - dbTime > TimeSpan.FromHours(3)) {
                                return false;
                            }

                            return true;
                        }
                    }
                }

                // With no online row the value is written; errors also lead to a write.
                return false;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Holds an item with the time it was created, for time-based expiry.
        /// </summary>
        private class CacheEntry<T> {
            public CacheEntry(T item) {
                Item = item;
                Time = DateTime.Now;
            }

            public T Item {
                get;
                set;
            }

            public DateTime Time {
                get;
                set;
            }

            /// <summary>
            /// The entry counts as expired only once strictly more than span has passed since it
            /// was created.
            /// </summary>
            public bool IsExpired(TimeSpan span) {
                return DateTime.Now - Time > span;
            }
        }

        /// <summary>
        /// Chooses which registers AddDeviceRedisters loads, based on each group's type+0 compared
        /// with 1.
        /// </summary>
        public enum RegisterQueryMode {
            IgnoreDiagnostic = 0,
            DiagnosticOnly = 1,
        }
    }
}
