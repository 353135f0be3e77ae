using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using JalvaRel.Circuit;
using JalvaRel.Data;
using static JalvaRel.Data.PrivilixConstants;
using JalvaRel.IO.F73;
using JalvaRel.Reporting;
using JalvaRel.Server.ComplexSignals;
using JalvaRel.Server.Diagnostic;
using JalvaRel.Server.Relay;
using Jalvarel.Expert.Kernel;
using Jalvarel.Expert.Kernel.AlarmFactor;
using MySql.Data.MySqlClient;
using netExtensionLib.Sql;
using netExtensionLib.Xml;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Взаимодействие с БД
    /// </summary>
    public static class SqlCommands
    {
        /// <summary>
        /// Время для 0 DateTime
        /// </summary>
        private static readonly DateTime ZEROTIME = new DateTime(2016, 1, 1);

        /// <summary>
        /// Строка подключения к БД
        /// </summary>
        public static String ConnectionString { get; set; } = "server=127.0.0.1;user id=root;password=<password>;persistsecurityinfo=True";

        /// <summary>
        /// Может ли сервер записывать информацию во временную таблицу
        /// </summary>
        public static bool canAppendMonitoring = false;

        /// <summary>
        /// Holds the last result of GetCodeRelatedItemsInternal together with the time it was
        /// built. It is null until the first GetCodeRelatedItems call and is replaced once it is
        /// older than 30 seconds. It is only read or replaced while functionLock is held.
        /// </summary>
        private static CacheEntry<List<CodeRelatedItem>> cachedFunctions = null;

        /// <summary>
        /// Serializes the expiry check and the reload in GetCodeRelatedItems. Concurrent callers
        /// therefore wait for one database read instead of each starting their own.
        /// </summary>
        private static readonly object functionLock = new object();

        /// <summary>
        /// Time the last custom-storage cleanup was started or finished. SetCustomVariable starts a
        /// new cleanup only when more than 60 minutes have passed since this value. Starting from
        /// DateTime.MinValue makes the first qualifying call start one at once.
        /// </summary>
        private static DateTime lastCustomStorageCleanup = DateTime.MinValue;

        /// <summary>
        /// True while a CleanupCustomStorage task is running. It is checked under
        /// customVariableClearLock so that at most one cleanup is started at a time, and the
        /// cleanup's finally block resets it.
        /// </summary>
        private static bool isCleanup = false;

        /// <summary>
        /// Guards the check-and-set of lastCustomStorageCleanup and isCleanup inside
        /// SetCustomVariable.
        /// </summary>
        private static readonly object customVariableClearLock = new object();

        /// <summary>
        /// Settings key that AddDeviceGroupSettings looks up in dat_group_settings. Only rows with
        /// this s_key are parsed into GroupActivity entries of a device.
        /// </summary>
        public const string G_S_GROUP_ACTIVITY = "GROUP_ACTIVITY";

        /// <summary>
        /// Возвращает количество событий для выбранного сигнала за указанный период
        /// </summary>
        /// <param name="idItem">Идентификатор сигнала</param>
        /// <param name="from">Дата-время начала выборки</param>
        /// <param name="to">Дата-время конца выборки</param>
        /// <returns></returns>
        public static long GetEventCountByItem(uint idItem, DateTime from, DateTime to)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Counts ITEM alarm messages for this signal whose date_start lies strictly
                // between from and to. Both bounds are exclusive, so a message that starts exactly
                // at from or at to is not counted.
                using (var command = new MySqlCommand("SELECT COUNT(id) FROM alarm_message WHERE type_obj='ITEM' and id_obj=@id_obj and date_start>@from and date_start<@to", connection))
                {
                    command.Parameters.AddWithValue("@id_obj", idItem);
                    command.Parameters.AddWithValue("@from", from);
                    command.Parameters.AddWithValue("@to", to);

                    object obj = command.ExecuteScalar();
                    // COUNT arrives as a boxed long. Any other result type falls through to 0
                    // instead of throwing. There is no try block here, so connection and query
                    // errors reach the caller.
                    if (obj is long)
                    {
                        return (long)obj;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Packs two 32-bit ints into one 64-bit key: a1 fills the low half and a2 the high half.
        /// Example: a1 = -1 and a2 = 1 give lsw 4294967295 and msw 4294967296, so the key is
        /// 8589934591.
        /// </summary>
        private static long ToLong(int a1, int a2)
        {
            // Casting to uint before widening stops sign extension. Without it, a negative a1
            // would fill the upper 32 bits with ones and wipe out a2 in the OR below.
            long lsw = (uint)(a1);
            // a2 is widened to long before the shift. Shifting an int by 32 in C# shifts by 0,
            // because the count is masked to five bits, so the high half would be lost.
            long msw = (long)a2 << 32;

            return msw | lsw;
        }

        /// <summary>
        /// Обновляет информацию о типах установленных датчиков для датчиков контроля температуры
        /// </summary>
        /// <param name="deviceId">
        /// Идентфикатор устройства, для которого необходимо обновить датчик
        /// </param>
        /// <param name="sensors">
        /// Словарь, в котором ключом является номер канала, а значением - тип датчика, установленный на данном канале
        /// </param>
        public static void UpdateSensorTable(long deviceId, Dictionary<int, StatSensorType> sensors)
        {
            // Syncs dat_device_sensor with the channel-to-type map in three steps on one
            // connection. It loads the stored rows, skips channels whose type already matches, and
            // tries an UPDATE with a fallback INSERT for the rest. Channels that exist in the
            // table but are missing from sensors are left untouched; nothing is deleted.
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                Dictionary<int, StatSensorType> sensorsInDb = new Dictionary<int, StatSensorType>();
                using (var command = new MySqlCommand("select * from dat_device_sensor where id_device=@id_device", connection))
                {
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var channel = reader.GetInt32("channel");
                            // The table may hold several rows for one channel. Only the first one
                            // read is used for the comparison, and later duplicates are skipped so
                            // that Dictionary.Add does not throw.
                            if (sensorsInDb.ContainsKey(channel))
                            {
                                continue;
                            }
                            sensorsInDb.Add(reader.GetInt32("channel"), (StatSensorType)reader.GetInt32("sensor_type"));
                        }
                    }
                }

                foreach (var sensor in sensors)
                {
                    StatSensorType dbSensorType;
                    // A channel is written only when it has no row or its stored type differs.
                    // Repeating a call with the same map therefore issues no writes and leaves
                    // updatetime unchanged.
                    if (sensorsInDb.TryGetValue(sensor.Key, out dbSensorType) && dbSensorType == sensor.Value)
                    {
                        continue;
                    }

                    using (var command = new MySqlCommand("update dat_device_sensor set updatetime=now(), sensor_type=@sensor_type where id_device=@id_device and channel=@channel", connection))
                    {
                        command.Parameters.AddWithValue("@sensor_type", (int)sensor.Value);
                        command.Parameters.AddWithValue("@id_device", deviceId);
                        command.Parameters.AddWithValue("@channel", sensor.Key);
                        // A positive row count means an existing channel row was changed, so the
                        // insert below is skipped. Zero means the channel has no row for this
                        // device yet.
                        if (command.ExecuteNonQuery() > 0)
                        {
                            continue;
                        }
                    }

                    // Reached only when the update matched no row. It creates the channel row
                    // stamped with the server's now().
                    using (var command = new MySqlCommand("insert into dat_device_sensor (id_device,updatetime,channel,sensor_type) values (@id_device,now(),@channel,@sensor_type)", connection))
                    {
                        command.Parameters.AddWithValue("@sensor_type", (int)sensor.Value);
                        command.Parameters.AddWithValue("@id_device", deviceId);
                        command.Parameters.AddWithValue("@channel", sensor.Key);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Считывает журнал устройства
        /// </summary>
        /// <param name="deviceId">
        /// Внутренний идентификатор устройства
        /// </param>
        /// <returns>
        /// Структура, содержащая журнал устройства. Если журнал не найден или произошла ошибка, то возвращает пустую структуру, проверяемую при помощи свойства <see cref="InternalDeviceLog.IsNull"/>
        /// </returns>
        public static InternalDeviceLog ReadDeviceLog(long deviceId)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Only the first row returned for the device is used. If several logs exist for a
                // device, which one is picked depends on the server's row order.
                using (var command = new MySqlCommand("select id_log, dat_device_log.data from dat_device_log where id_device=@id_device", connection))
                {
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    using (var table = command.ExecuteTable())
                    {
                        // The return inside the loop means at most one row is deserialized.
                        foreach (DataRow row in table.Rows)
                        {
                            var log = InternalDeviceLog.FromByteArray(row["data"] as byte[]);
                            // Id is copied from id_log after deserialization, so a later
                            // WriteDeviceLog with this log updates the same row instead of
                            // inserting another.
                            log.Id = row.GetCellAs<Int64>("id_log");
                            return log;
                        }
                    }
                }
            }

            // Reached when the device has no stored log. Database errors are not caught in this
            // method and propagate to the caller.
            return new InternalDeviceLog();
        }

        /// <summary>
        /// Записывает в БД журнал работы устройства
        /// </summary>
        /// <param name="log">
        /// Записываемый журнал
        /// </param>
        /// <param name="deviceId">
        /// Внутренний идентификатор устройства
        /// </param>
        public static void WriteDeviceLog(InternalDeviceLog log, long deviceId)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // A negative Id is treated as a log that has no row yet, so it is inserted.
                // Otherwise the row with that id_log is overwritten. The new row's id is not read
                // back, so log.Id is left unchanged by the insert.
                if (log.Id < 0)
                {
                    using (var command = new MySqlCommand("insert into dat_device_log (id_device,data,updatetime) values (@id_device,@data,now())", connection))
                    {
                        command.Parameters.AddWithValue("@id_device", deviceId);
                        command.Parameters.AddWithValue("@data", log.ToByteArray());
                        command.ExecuteNonQuery();
                        return;
                    }
                }

                // This branch matches only on id_log; deviceId is not used here.
                using (var command = new MySqlCommand("update dat_device_log set updatetime=now(), data=@data where id_log=@id_log", connection))
                {
                    command.Parameters.AddWithValue("@id_log", log.Id);
                    command.Parameters.AddWithValue("@data", log.ToByteArray());
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Cache from ToLong(deviceKey, signalAddress) to dat_item.id_item, filled by
        /// ResolveSignalId. Nothing in this class removes entries, so a mapping stays for the
        /// lifetime of the process once it is found.
        /// </summary>
        private static ConcurrentDictionary<long, uint> ResolvedIds { get; } = new ConcurrentDictionary<long, uint>();

        /// <summary>
        /// Получает идентификатор сигнала по номеру устройства и адресу сигнала
        /// </summary>
        /// <param name="deviceKey">Номер устройства</param>
        /// <param name="signalAddress">Адрес сигнала</param>
        /// <returns></returns>
        public static uint? ResolveSignalId(int deviceKey, int signalAddress)
        {
            try
            {
                // Device key and address are combined into one 64-bit key. The order matters:
                // (device 5, address 10) and (device 10, address 5) give different keys.
                var key = ToLong(deviceKey, signalAddress);
                uint r;
                if (ResolvedIds.TryGetValue(key, out r))
                {
                    return r;
                }

                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Links the item to a device through its root group (fn_GetRootGroup) and the
                    // dat_device_group row of that group. It then filters by the device's
                    // unique_number and the item's address.
                    using (var command = new MySqlCommand("SELECT dat_item.id_item " +
                        " FROM dat_item " +
                        "INNER JOIN dic_group " +
                        "    ON fn_GetRootGroup(dat_item.id_group) = dic_group.id_group " +
                        "INNER JOIN dat_device_group " +
                        "    ON dat_device_group.id_group = dic_group.id_group " +
                        "INNER JOIN dat_device " +
                        "    ON dat_device.id_device = dat_device_group.id_device " +
                        "WHERE dat_device.unique_number = @unique_number " +
                        "AND dat_item.addr = @addr", connection))
                    {
                        command.Parameters.AddWithValue("@unique_number", deviceKey);
                        command.Parameters.AddWithValue("@addr", signalAddress);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var result = reader.GetUInt32("id_item");
                                // Only successful lookups are cached; TryAdd ignores a value
                                // another thread stored first. A miss returns null and goes to the
                                // database again on the next call.
                                ResolvedIds.TryAdd(key, result);
                                return result;
                            }
                        }
                    }
                }

                return null;
            }
            catch
            {
                // Any failure, such as opening the connection, running the query or reading
                // id_item, is reported as null, the same as "not found".
                return null;
            }
        }

        /// <summary>
        /// Returns the smallest HVT factor over all diag_result_factor rows of the object the
        /// device belongs to. MIN over no rows yields NULL, which is not a double, so "no rows" and
        /// errors both produce NaN. Callers have to test with double.IsNaN, because NaN never
        /// compares equal to anything.
        /// </summary>
        public static double GetAlarmFactorByDevice(int deviceUniqueKey)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand("select min(factor) from diag_result_factor where key_proc in ('HVT') and id_object in (select id_object from dat_device where unique_number=@unique_number)", connection))
                    {
                        command.Parameters.AddWithValue("@unique_number", deviceUniqueKey);
                        var result = command.ExecuteScalar();
                        // Only a boxed double is accepted. A result of any other type also ends in
                        // NaN rather than in a conversion.
                        if (result is double)
                        {
                            return (double)result;
                        }
                    }
                }

                return Double.NaN;

            }
            catch
            {
                return Double.NaN;
            }
        }

        public static void UpdateAlarmFactor(AlarmFactorContext context)
        {
            // The whole method shares one try. A failure stops the loop silently, and rows written
            // before it stay, so the stored factors can be partly updated.
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();


                    // Writes one diag_result_factor row per (processor key, channel). Every row
                    // gets context.Time and the processor's ProcessorFactor, and is keyed by
                    // object, device key, processor key and channel.
                    foreach (var proc in context.AlarmFactors)
                    {
                        foreach (var factor in proc.Value.Factors)
                        {
                            using (var command = new MySqlCommand("update diag_result_factor set factor=@factor, time=@time, proc_factor=@proc_factor where id_object=@id_object AND device_key=@device_key AND key_proc=@key_proc and channel=@channel", connection))
                            {
                                command.Parameters.AddWithValue("@factor", factor.Value);
                                command.Parameters.AddWithValue("@time", context.Time);
                                command.Parameters.AddWithValue("@proc_factor", proc.Value.ProcessorFactor);
                                command.Parameters.AddWithValue("@id_object", context.ObjectId);
                                command.Parameters.AddWithValue("@device_key", context.DeviceKey);
                                command.Parameters.AddWithValue("@key_proc", proc.Key);
                                command.Parameters.AddWithValue("@channel", factor.Key);
                                // A matched row means the factor is updated, and continue moves to
                                // the next channel of the same processor without inserting.
                                if (command.ExecuteNonQuery() > 0)
                                {
                                    continue;
                                }
                            }
                            // Reached when no row exists yet for this object, device, processor
                            // and channel combination.
                            using (var command = new MySqlCommand("insert into diag_result_factor (id_object,device_key,key_proc,channel,factor,time,proc_factor) values (@id_object,@device_key,@key_proc,@channel,@factor,@time,@proc_factor)", connection))
                            {
                                command.Parameters.AddWithValue("@factor", factor.Value);
                                command.Parameters.AddWithValue("@time", context.Time);
                                command.Parameters.AddWithValue("@proc_factor", proc.Value.ProcessorFactor);

                                command.Parameters.AddWithValue("@id_object", context.ObjectId);
                                command.Parameters.AddWithValue("@device_key", context.DeviceKey);
                                command.Parameters.AddWithValue("@key_proc", proc.Key);
                                command.Parameters.AddWithValue("@channel", factor.Key);
                                command.ExecuteNonQuery();
                            }
                        }
                    }
                }

            }
            catch
            {
            }
        }

        public static List<AlarmFactorContext> SelectContext(long objectId, DateTime time)
        {
            try
            {
                List<AlarmFactorContext> contexts = new List<AlarmFactorContext>();
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Reads every factor row of the object, whatever its time. The time argument
                    // only stamps the contexts that are built from the rows.
                    using (var command = new MySqlCommand("SELECT * from diag_result_factor where id_object=@id_object", connection))
                    {
                        command.Parameters.AddWithValue("@id_object", objectId);
                        using (DataTable tbl = new DataTable())
                        {
                            tbl.Load(command);
                            // Builds one context per device_key. Each row of that device sets the
                            // factor for its processor key and channel through SetState.
                            foreach (var group in tbl.Rows.OfType<DataRow>().GroupBy(r => r.GetCellAs<uint>("device_key")))
                            {
                                AlarmFactorContext context = new AlarmFactorContext(time, objectId, group.Key);
                                foreach (var row in group)
                                {
                                    context.SetState(row.GetCellAs<string>("key_proc"),
                                                   row.GetCellAs<uint>("channel"),
                                                   row.GetCellAs<double>("factor"));
                                }
                                contexts.Add(context);
                            }
                        }
                    }
                }

                return contexts;
            }
            catch
            {
                // Null on failure and an empty list when the object has no rows, so callers can
                // tell an error from "nothing stored".
                return null;
            }
        }

        public static bool QueryExternalVariable(string sensor, string channel, out float value, out DateTime time)
        {
            // The out values are preset to NaN and DateTime.MinValue, so they are defined even
            // when the method returns false.
            value = Single.NaN;
            time = DateTime.MinValue;

            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // LIMIT 1 without ORDER BY takes whichever matching row the server returns
                    // first when a sensor and channel pair appears more than once.
                    using (var command = new MySqlCommand("SELECT value,time from dat_external_values where sensor=@sensor and channel=@channel limit 1", connection))
                    {
                        command.Parameters.AddWithValue("@sensor", sensor);
                        command.Parameters.AddWithValue("@channel", channel);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                value = reader.GetFloat("value");
                                time = reader.GetDateTime("time");
                                return true;
                            }
                        }
                    }
                }

                return false;
            }
            catch
            {
                // Connection or query failures also return false, the same result as an unknown
                // sensor or channel.
                return false;
            }
        }

        public static bool HasDatasetAtTime(uint deviceId, DateTime time)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // True only when dat_signals_time holds a row for this device with exactly this
                // savetime; there is no range comparison. There is no try block, so errors
                // propagate.
                using (var command = new MySqlCommand("SELECT count(*) from dat_signals_time where id_device=@id_device and savetime=@savetime", connection))
                {
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    command.Parameters.AddWithValue("@savetime", time);
                    var result = command.ExecuteScalar();
                    if (result is long)
                    {
                        var r = (long)result;
                        if (r > 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Получает все онлайн-значения по указанному устройству
        /// </summary>
        /// <param name="deviceId">
        /// ID устройства
        /// </param>
        /// <returns>
        /// </returns>
        public static List<Tuple<DateTime, double, uint>> GetAllOnlineValuesByDevice(long deviceId)
        {
            // Each tuple is (savetime, value, signal address) from dat_measures_online joined to
            // dat_item. value is read as float and widened to double. The list is empty when the
            // device has no online rows; errors propagate.
            List<Tuple<DateTime, double, uint>> retValues = new List<Tuple<DateTime, double, uint>>();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand("SELECT  dat_item.addr, dat_measures_online.savetime,  dat_measures_online.value FROM dat_measures_online INNER JOIN dat_item ON dat_measures_online.id_item = dat_item.id_item WHERE id_device=@id_device", connection))
                {
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var values = new Tuple<DateTime, double, uint>(reader.GetDateTime("savetime"),
                                                         reader.GetFloat("value"),
                                                         reader.GetUInt32("addr"));
                            retValues.Add(values);
                        }
                    }
                }
            }
            return retValues;
        }

        public static KeyValuePair<long, long>? GetDatabaseDeviceSource(long deviceId, string type)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();


                // Finds another device on the same object as deviceId whose s_type equals type.
                // The device itself is excluded by id_device<>@id_device. LIMIT 1 picks one
                // arbitrarily when several match.
                using (var command = new MySqlCommand("SELECT id_device,unique_number FROM dat_device WHERE id_object IN (SELECT id_object FROM dat_device dd WHERE dd.id_device=@id_device) AND id_device<>@id_device and s_type=@s_type LIMIT 1", connection))
                {
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    command.Parameters.AddWithValue("@s_type", type);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var id = reader.GetUInt32("id_device");
                            var key = reader.GetUInt32("unique_number");
                            // The pair is (id_device, unique_number). The method returns null when
                            // no such device exists, and errors propagate.
                            return new KeyValuePair<long, long>(id, key);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Получает количество событий по устройству в указанной подсистеме
        /// </summary>
        public static int GetDeviceEventCountBySubsystem(long deviceKey, int channel, int subsystemId, DateTime min, DateTime max, int? state)
        {
            try
            {
                string stmt;
                // The two statements differ only in the value filter. When state is given, only
                // events whose value equals it are counted.
                if (state.HasValue)
                {
                    // Counts distinct event times, not rows, so several entries logged at the same
                    // instant count once. Only event_type 0 is considered, and both time bounds
                    // are exclusive. Example: rows at 10:00, 10:00 and 10:05 inside the window
                    // give a count of 2.
                    stmt = @" SELECT COUNT(*) FROM (SELECT distinct (sys_log_device.time) FROM sys_log_device 
 INNER JOIN dat_device
    ON sys_log_device.id_device = dat_device.id_device 
 WHERE dat_device.unique_number = @unique_number
 AND sys_log_device.time > @min
 AND sys_log_device.time < @max
    AND sys_log_device.device_channel=@device_channel
 AND sys_log_device.event_sub_type = @event_sub_type
 AND sys_log_device.event_type = 0
 AND sys_log_device.value = @value) AS SLD";
                }
                else
                {
                    stmt = @" SELECT COUNT(*) FROM (SELECT distinct (sys_log_device.time) FROM sys_log_device 
 INNER JOIN dat_device
    ON sys_log_device.id_device = dat_device.id_device 
 WHERE dat_device.unique_number = @unique_number
 AND sys_log_device.time > @min
 AND sys_log_device.time < @max
    AND sys_log_device.device_channel=@device_channel
 AND sys_log_device.event_sub_type = @event_sub_type
 AND sys_log_device.event_type = 0) AS SLD";
                }

                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand(stmt, connection))
                    {
                        command.Parameters.AddWithValue("@unique_number", deviceKey);
                        command.Parameters.AddWithValue("@device_channel", channel);
                        command.Parameters.AddWithValue("@event_sub_type", subsystemId);
                        command.Parameters.AddWithValue("@min", min);
                        command.Parameters.AddWithValue("@max", max);

                        // @value has to be bound whenever the first statement is used, since it
                        // references that parameter. For the second statement it is left out.
                        if (state.HasValue)
                        {
                            command.Parameters.AddWithValue("@value", state.Value);
                        }

                        var count = command.ExecuteScalar();
                        // Casting to IConvertible accepts whatever numeric type the provider
                        // returns for COUNT before converting it to int.
                        var value = count as IConvertible;
                        if (value != null)
                        {
                            return Convert.ToInt32(value);
                        }
                    }
                }

                return 0;
            }
            catch
            {
                // Errors give 0, the same value as "no events".
                return 0;
            }
        }

        /// <summary>
        /// Очищает журнал от записей, созданных до определенной даты
        /// </summary>
        /// <param name="removeOlder">
        /// Дата 
        /// </param>
        public static void ClearSysLogDevice(DateTime removeOlder)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Deletes only entries older than removeOlder whose id_device is above 0, in
                    // ascending time order.
                    using (var command = new MySqlCommand("delete from sys_log_device where time<@time AND id_device>0 order by time", connection))
                    {
                        // Raises the command timeout to at least 300 seconds for this delete. A
                        // longer timeout that is already configured is kept.
                        if (command.CommandTimeout < 300)
                        {
                            command.CommandTimeout = 300;
                        }

                        command.Parameters.AddWithValue("@time", removeOlder);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Добавляет записи в журнал SYS_LOG_DEVICE
        /// </summary>
        /// <param name="items">Добавляемые элементы</param>
        public static void AppendLogMessages(IEnumerable<SysLogDeviceEntry> items)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Entries are inserted one at a time over one connection, without a
                    // transaction. A failure stops the loop and is swallowed, so earlier entries
                    // stay written and the remaining ones are dropped.
                    foreach (var e in items)
                    {
                        using (var command = new MySqlCommand("insert into sys_log_device (id_device, device_channel, time, event_type, event_sub_type, value, message) values (@id_device, @device_channel, @time, @event_type, @event_sub_type, @value, @message)", connection))
                        {
                            command.Parameters.AddWithValue("@id_device", e.IdDevice);
                            command.Parameters.AddWithValue("@device_channel", e.Channel);
                            command.Parameters.AddWithValue("@time", e.Time);
                            // The event type is stored as its integer value.
                            command.Parameters.AddWithValue("@event_type", (int)e.Type);
                            command.Parameters.AddWithValue("@event_sub_type", e.SubType);
                            command.Parameters.AddWithValue("@value", e.Value);
                            command.Parameters.AddWithValue("@message", e.Message);

                            command.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Выполняет SQL-запрос
        /// </summary>
        /// <param name="script">Запрос</param>
        public static void ExecuteScrypt(String script)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Runs the given text unchanged with no parameters. Errors are swallowed, so
                    // the caller gets no sign of failure.
                    using (var command = new MySqlCommand(script, connection))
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
        /// Получает адрес состояния главного модуля 109
        /// </summary>
        /// <param name="deviceId">Идентификатор устройства, главный модуль которого необходимо получить</param>
        /// <returns>Адрес или null</returns>
        public static byte? GetMainModuleAddress(int deviceId)
        {
            // Looks for an online TDMM0MAIN device on the same object as deviceId and returns its
            // addr.
            String script = "SELECT addr FROM dat_device WHERE s_type='TDMM0MAIN' and online=1 and id_object=(SELECT id_object FROM dat_device WHERE id_device=@id_device) limit 1";
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand(script, connection))
                    {
                        command.Parameters.AddWithValue("@id_device", deviceId);
                        object value = command.ExecuteScalar();
                        // ExecuteScalar returns null when no row matches. A DBNull addr, or a
                        // value outside 0..255, makes Convert.ToByte throw, and the catch turns
                        // that into null as well.
                        if (value != null)
                        {
                            return Convert.ToByte(value);
                        }
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }


        public static DataTable GetEnabledDevices()
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Returns id, object, unique number and type of every device with online > 0.
                    // The rows are loaded into the DataTable before the connection closes, so the
                    // table stays usable after return.
                    using (var command = new MySqlCommand("SELECT " +
                        " id_device, " +
                        " id_object, " +
                        " unique_number, s_type " +
                        "FROM dat_device " +
                        "WHERE dat_device.online > 0", connection))
                    {
                        DataTable result = new DataTable();
                        result.Load(command);
                        return result;
                    }
                }
            }
            catch
            {
                // Null on failure, in contrast to an empty table when no device is enabled.
                return null;
            }
        }

        /// <summary>
        /// Получает состояния по последним расчетам экспертной системы. Возвращает пары, где Key=Channel и Value=State
        /// </summary>
        /// <param name="idObject">Идентификатор объекта</param>
        /// <param name="deviceKey">Номер устройства</param>
        /// <param name="ruleKey">Номер обрабатываемого правила</param>
        /// <param name="savetime">Время, до которого необходимо выбирать состояния (другими словами - время предыдущих состояний)</param>
        /// <returns></returns>
        public static List<KeyValuePair<int, int>> GetDiagStates(long idObject, long deviceKey, long ruleKey, DateTime savetime)
        {
            try
            {
                List<KeyValuePair<int, int>> result = new List<KeyValuePair<int, int>>();
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Returns every stored (channel, state) pair saved strictly before savetime
                    // for this object, rule and device. The rows are neither ordered nor
                    // deduplicated, so a channel can occur more than once.
                    using (var command = new MySqlCommand("select diag_result_state.channel, diag_result_state.state from diag_result_state WHERE (id_object = @id_object) AND (rule_key = @rule_key) AND (device_unique_key = @device_unique_key) AND (savetime < @savetime)", connection))
                    {
                        command.Parameters.AddWithValue("@id_object", idObject);
                        command.Parameters.AddWithValue("@rule_key", ruleKey);
                        command.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        command.Parameters.AddWithValue("@savetime", savetime);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(new KeyValuePair<int, int>(reader.GetInt32("channel"), reader.GetInt32("state")));
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                // Errors give an empty list, the same result as "no earlier states".
                return new List<KeyValuePair<int, int>>();
            }
        }

        /// <summary>
        /// Вставляет новую диагностическую запись о состоянии какого-либо объекта
        /// </summary>
        /// <param name="idObject">Идентификатор объекта</param>
        /// <param name="deviceKey">Ключ устройства</param>
        /// <param name="ruleKey">Номер обрабатываемого правила</param>
        /// <param name="state">Состояние объекта</param>
        /// <param name="channel">Канал, по которому объект был рассчитан или null</param>
        /// <param name="savetime">Время, в которое состояние было рассчитано</param>
        /// <param name="deviceId">
        /// Идентификатор устройства
        /// </param>
        public static void InsertDiagState(long idObject, long deviceKey, int ruleKey, int state, int channel, DateTime savetime, long deviceId)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    // An upsert on diag_result_state keyed by object, rule and device. The update
                    // also matches rows whose channel is NULL. Such a row receives the new state
                    // and time but keeps its NULL channel, since the update does not set channel.
                    connection.Open();bool updated = false;
                    using (var command = new MySqlCommand("UPDATE diag_result_state SET state = @state, savetime = @savetime WHERE (id_object = @id_object) AND (rule_key = @rule_key) AND (device_unique_key = @device_unique_key) AND (channel = @channel OR channel IS NULL)", connection))
                    {
                        command.Parameters.AddWithValue("@state", state);
                        command.Parameters.AddWithValue("@savetime", savetime);
                        command.Parameters.AddWithValue("@id_object", idObject);
                        command.Parameters.AddWithValue("@rule_key", ruleKey);
                        command.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        command.Parameters.AddWithValue("@channel", channel);
                        updated = command.ExecuteNonQuery() > 0;
                    }

                    // Inserts only when the update touched no row.
                    if (updated == false)
                    {
                        using (var command = new MySqlCommand("INSERT INTO diag_result_state (id_object, rule_key, state, device_unique_key, channel, savetime) VALUES (@id_object, @rule_key, @state, @device_unique_key, @channel, @savetime)", connection))
                        {
                            command.Parameters.AddWithValue("@state", state);
                            command.Parameters.AddWithValue("@savetime", savetime);
                            command.Parameters.AddWithValue("@id_object", idObject);
                            command.Parameters.AddWithValue("@rule_key", ruleKey);
                            command.Parameters.AddWithValue("@device_unique_key", deviceKey);
                            command.Parameters.AddWithValue("@channel", channel);
                            command.ExecuteNonQuery();
                        }
                    }

                    // Rows with a negative rule_key are the ones UpdateDiagState marks with -1.
                    // Once a rule stores a fresh state for this device channel, those marked rows
                    // are removed.
                    using (var command = new MySqlCommand("delete from diag_result_state where id_object=@id_object and device_unique_key=@device_unique_key and channel=@channel and rule_key<0", connection))
                    {
                        command.Parameters.AddWithValue("@id_object", idObject);
                        command.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        command.Parameters.AddWithValue("@channel", channel);
                        command.ExecuteNonQuery();
                    }

                    // Also removes negative-state locks for the channel from
                    // dat_device_state_lock. This table is keyed by the internal deviceId, not by
                    // the device's unique key.
                    using (var command = new MySqlCommand("delete from dat_device_state_lock where state<0 and id_device=@id_device and channel=@channel", connection))
                    {
                        command.Parameters.AddWithValue("@id_device", deviceId);
                        command.Parameters.AddWithValue("@channel", channel);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        public static int GetPDExpertCode(uint deviceKey, int channel)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Picks the most recently saved custom_variable_storage value above 0 among
                    // invokers whose key_string starts with DPDINONZERO_ and whose keys are key_0
                    // = 2, key_1 = device and key_2 = channel. It returns that invoker's
                    // key_string.
                    using (var command = new MySqlCommand("SELECT custom_variable_invoker.key_string  FROM custom_variable_storage INNER JOIN custom_variable_invoker  ON custom_variable_storage.id_invoker = custom_variable_invoker.id_invoker  WHERE custom_variable_invoker.key_string LIKE 'DPDINONZERO_%' AND custom_variable_storage.value > 0  AND custom_variable_invoker.key_0 = 2 AND custom_variable_invoker.key_1 = @device AND custom_variable_invoker.key_2 = @channel  ORDER BY savetime DESC LIMIT 1", connection))
                    {
                        command.Parameters.AddWithValue("@device", deviceKey);
                        command.Parameters.AddWithValue("@channel", channel);

                        object value = command.ExecuteScalar();
                        if (value != null && value != DBNull.Value)
                        {
                            var str = value as string;
                            if (!String.IsNullOrEmpty(str))
                            {
                                // The part after the prefix is parsed as the result; for example,
                                // a key_string of DPDINONZERO_7 returns 7. A suffix that is not a
                                // number makes Convert.ToInt32 throw, and the catch returns 0, the
                                // same as no match.
                                str = str.Replace("DPDINONZERO_", String.Empty);
                                return Convert.ToInt32(str);
                            }
                        }
                    }
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        public static List<ExpertStateLock> GetStateLocks(long deviceKey, IEnumerable<uint> channels)
        {
            try
            {
                // An empty channel list would produce an empty IN list, so the method returns an
                // empty list without querying.
                if (!channels.Any())
                {
                    return new List<ExpertStateLock>();
                }

                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Channel numbers are unsigned integers written into the SQL text; only the
                    // device key is bound as a parameter.
                    using (var command = new MySqlCommand("SELECT dat_device_state_lock.* FROM dat_device_state_lock INNER JOIN dat_device ON dat_device_state_lock.id_device = dat_device.id_device WHERE dat_device.unique_number = @deviceKey AND dat_device_state_lock.channel in (" + String.Join(@", ", channels) + ")", connection))
                    {
                        command.Parameters.AddWithValue("@deviceKey", deviceKey);
                        using (var reader = command.ExecuteReader())
                        {
                            var result = new List<ExpertStateLock>();

                            while (reader.Read())
                            {
                                // Each lock takes the requested deviceKey instead of a column
                                // value. comment and caller are read with GetString, which throws
                                // on NULL. Such a row sends the whole call to the catch, which
                                // returns null.
                                result.Add(new ExpertStateLock(reader.GetUInt32("channel"), deviceKey, reader.GetInt32("state"))
                                {
                                    Comment = reader.GetString("comment"),
                                    Caller = reader.GetString("caller"),
                                    Time = reader.GetDateTime("locktime")
                                });
                            }

                            return result;
                        }
                    }
                }
            }
            catch
            {
                // Null on failure, and an empty list when no locks exist or no channels were
                // given.
                return null;
            }
        }

        public static int GetDeviceCondition(uint deviceKey)
        {
            // Takes the state of the newest alarm_state above 0 among open DEVICE alarm messages
            // of this device, where an open message has date_end IS NULL. Newest is decided by
            // savetime.
            var stmt = " SELECT alarm_state.state FROM alarm_state " +
                "INNER JOIN alarm_message ON alarm_state.id_message = alarm_message.id " +
                "INNER JOIN dat_device ON alarm_message.id_obj = dat_device.id_device " +
                " WHERE alarm_message.type_obj = 'DEVICE'" +
                "AND alarm_state.state > 0 " +
                "AND alarm_message.date_end IS NULL " +
                "AND dat_device.unique_number = @deviceKey " +
                "ORDER BY alarm_state.savetime DESC LIMIT 1";
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                using (var command = new MySqlCommand(stmt, connection))
                {
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    var count = command.ExecuteScalar();
                    var value = count as IConvertible;
                    // No matching row gives a null scalar, which is not IConvertible, so the
                    // method returns 0. There is no try block, so errors propagate.
                    if (value != null)
                    {
                        return Convert.ToInt32(value);
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Получает массимальное текущее состояние из запись экспертной системы
        /// </summary>
        /// <param name="deviceKey">Номер устройства</param>
        /// <param name="channels">Каналы, по которым посчитаны состояния</param>
        /// <returns>Значение максимального состояния или 0</returns>
        public static Int32 GetMaxDiagState(UInt32 deviceKey, params int[] channels)
        {
            String query = "select max(state) from diag_result_state where (device_unique_key=@deviceKey)";
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                // Channels are appended as a literal IN list only when some are given. With none,
                // the maximum covers every channel of the device. Example: channels 1 and 3 add "
                // and (channel in (1,3))".
                if (channels != null && channels.Length > 0)
                {
                    query = String.Format("{0} and (channel in ({1}))", query, String.Join(",", channels));
                }

                using (var command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    object result = command.ExecuteScalar();
                    // MAX over no rows is NULL and is mapped to 0, the same as a stored maximum of
                    // 0.
                    if (result != null && result != DBNull.Value)
                    {
                        return Convert.ToInt32(result);
                    }
                }
            }

            return 0;
        }

        public static DateTime? GetMaxConfirmTime(DateTime from)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Latest confirmation time of ITEM alarm states confirmed after from. Null
                    // when none is newer or when the query fails.
                    using (var command = new MySqlCommand(" SELECT  MAX(alarm_state.date_confirm)  FROM alarm_state  INNER JOIN alarm_message  ON alarm_state.id_message = alarm_message.id  WHERE alarm_message.type_obj = 'ITEM' and alarm_state.date_confirm>@from", connection))
                    {
                        command.Parameters.AddWithValue("@from", from);
                        object result = command.ExecuteScalar();
                        if (result == null || result == DBNull.Value)
                        {
                            return null;
                        }

                        return Convert.ToDateTime(result);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private static void SetNullDistValues(IEnumerable<DistValue> values, MySqlConnection connection, UInt32 segmentId, String table)
        {
            try
            {
                // With no values there is no distance range to clear, and Min/Max would throw on
                // an empty sequence.
                if (!values.Any())
                {
                    return;
                }

                // Sets value to NULL for every stored point of the segment whose distance lies in
                // [min, max] of the incoming values, inclusive. Points in that range that the
                // following bulk write does not cover stay NULL, and GetDistValues leaves them
                // out. The table name goes into the SQL text; the callers pass one of the two
                // fixed table names.
                using (var command = new MySqlCommand("update " + table + " set value=NULL where id_segment=@id and distance>=@from and distance<=@to", connection))
                {
                    // Only the lowest and highest distance matter, so one NULL-out statement
                    // covers the whole incoming range, gaps included.
                    double min = values.Min(v => v.Distance);
                    double max = values.Max(v => v.Distance);

                    command.Parameters.AddWithValue("@from", min);
                    command.Parameters.AddWithValue("@to", max);
                    command.Parameters.AddWithValue("@id", segmentId);
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Добавляет (обновляет) значения температур по сегменту дополнительной таблицы
        /// </summary>
        /// <param name="unfiltered">Нефильтрованные значения</param>
        /// <param name="segmentId">Идентификатор сегмента</param>
        /// <param name="time">Время обновления </param>
        /// <param name="round">Округление записываемых значений</param>
        public static void InsertDistValuesExtra(IEnumerable<DistValue> unfiltered, UInt32 segmentId, DateTime time, int? round = null)
        {
            try
            {
                List<DistValue> values = new List<DistValue>();
                // Values are sorted by distance and copied up to the first NaN or infinite value.
                // Everything at a greater distance is dropped, not just the bad point. Example:
                // points at distances 0 to 99 with a NaN at 40 keep only 0 to 39.
                foreach (var dv in unfiltered.OrderBy(v => v.Distance))
                {
                    if (Double.IsNaN(dv.Value) || Double.IsInfinity(dv.Value))
                    {
                        break;
                    }
                    values.Add(dv);
                }

                int counter = -(values.Count / 256);

                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    // The NULL-out range is computed from the unfiltered values, so it also covers
                    // the distances cut off by the loop above, and those points are left NULL.
                    SetNullDistValues(unfiltered, connection, segmentId, "distributed_monitoring_extra");
                    // With fewer than 10 usable values, only the NULLs just written remain for the
                    // segment. Nothing else is stored, and updatetime is not touched.
                    if (values.Count < 10)
                    {
                        return;
                    }

                    List<DistValue> list = new List<DistValue>();
                    foreach (var value in values)
                    {
                        list.Add(value);
                        // The batch is flushed once it holds more than 256 values, so a full batch
                        // carries 257 values. Example: 600 values are written as batches of 257,
                        // 257 and 86.
                        if (list.Count > 256)
                        {
                            BulkUpdateExtra(connection, segmentId, list, round, counter, time);
                            ++counter;
                            list.Clear();
                        }
                    }
                    // Writes the remainder. BulkUpdateExtra returns at once for an empty list,
                    // which happens when the count is an exact multiple of 257.
                    BulkUpdateExtra(connection, segmentId, list, round, counter, time);

                    /*
                     *  Если температура на самом деле категории "0", то updatetime = ZEROTIME
                     */

                    using (var command = new MySqlCommand("update distributed_monitoring_extra set updatetime=@t where id_segment=@id and updatetime=@zero", connection))
                    {
                        // Rows that the batches left with updatetime equal to the ZEROTIME marker
                        // get the real time here. This is how newly inserted points receive a
                        // proper timestamp.
                        command.Parameters.AddWithValue("@t", time);
                        command.Parameters.AddWithValue("@id", segmentId);
                        command.Parameters.AddWithValue("@zero", ZEROTIME);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Добавляет (обновляет) значения температур по сегменту
        /// </summary>
        /// <param name="values">Отфильтрованные значения</param>
        /// <param name="segmentId">Идентификатор сегмента</param>
        /// <param name="time">Время обновления </param>
        /// <param name="round">Округление записываемых значений</param>
        public static void InsertDistValues(IEnumerable<DistValue> values, UInt32 segmentId, DateTime time, int? round = null)
        {
            try
            {
                // Follows the same flow as InsertDistValuesExtra on the main table, but the values
                // are taken as already filtered: there is no NaN check, no minimum count, and the
                // NULL-out range uses the same values that are written. values is enumerated
                // several times (Count, SetNullDistValues, the loop), so a lazy sequence is
                // evaluated each time.
                int counter = -(values.Count() / 256);

                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    // The NULL-out runs before the batches, so points covered by this call are
                    // first cleared and then rewritten. Distances inside the range that are not in
                    // values stay NULL.
                    SetNullDistValues(values, connection, segmentId, "distributed_monitoring");
                    List<DistValue> list = new List<DistValue>();

                    foreach (var value in values)
                    {
                        list.Add(value);
                        // Same batching as InsertDistValuesExtra: a batch is sent once it exceeds
                        // 256 values, giving batches of 257 and a final remainder.
                        if (list.Count > 256)
                        {
                            BulkUpdate(connection, segmentId, list, round, counter, time);
                            ++counter;
                            list.Clear();
                        }
                    }

                    BulkUpdate(connection, segmentId, list, round, counter, time);

                    /*
                     *  Если температура на самом деле категории "0", то updatetime = ZEROTIME
                     */

                    using (var command = new MySqlCommand("update distributed_monitoring set updatetime=@t where id_segment=@id and updatetime=@zero", connection))
                    {
                        // After all batches, only rows still stamped with ZEROTIME get time. Rows
                        // whose updatetime the database set to something else on a duplicate key
                        // keep that value.
                        command.Parameters.AddWithValue("@t", time);
                        command.Parameters.AddWithValue("@id", segmentId);
                        command.Parameters.AddWithValue("@zero", ZEROTIME);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        private static void BulkUpdate(MySqlConnection connection, uint segmentId, List<DistValue> values, int? round, int counter, DateTime time)
        {
            try
            {
                // An empty batch sends nothing. This happens for the trailing call when the values
                // split evenly into full batches.
                if (values.Count == 0)
                {
                    return;
                }

                // Builds one multi-statement command in which every value has its own INSERT ...
                // ON DUPLICATE KEY UPDATE with numbered parameters. A batch of 257 values binds
                // 771 numbered parameters plus @timenow; index 0 uses @v0, @s0 and @d0.
                StringBuilder builder = new StringBuilder();
                using (var command = new MySqlCommand())
                {
                    command.Connection = connection;

                    for (int i = 0; i < values.Count; ++i)
                    {
                        String varV = String.Format("@v{0}", i);
                        String varS = String.Format("@s{0}", i);
                        String varD = String.Format("@d{0}", i);
                        // New points are inserted with @timenow as updatetime. On a duplicate key,
                        // the new updatetime comes from the database function fn_SwitchTime, which
                        // receives the stored value, the new value, the stored time and @timenow.
                        builder.AppendLine(String.Format("insert into distributed_monitoring (value,updatetime,id_segment,distance) values ({0}, @timenow, {1}, {2}) on duplicate key update  updatetime=fn_SwitchTime(value,{0},updatetime,@timenow), value={0}, id_segment={1}, distance={2};", varV, varS, varD));

                        // Rounding is done on the client with Math.Round to round.Value decimals.
                        // Example: with round = 1, 21.46 is stored as 21.5.
                        if (round.HasValue)
                        {
                            command.Parameters.AddWithValue(varV, Math.Round(values[i].Value, round.Value));
                        }
                        else
                        {
                            command.Parameters.AddWithValue(varV, values[i].Value);
                        }

                        command.Parameters.AddWithValue(varS, segmentId);
                        command.Parameters.AddWithValue(varD, values[i].Distance);
                    }

                    // @timenow is bound to the ZEROTIME marker, not to the time argument. The
                    // caller replaces the marker with the real time once all batches are written.
                    command.Parameters.AddWithValue("@timenow", ZEROTIME);
                    command.CommandText = builder.ToString();
                    // The whole batch is sent in one round trip. Any error is swallowed, so that
                    // batch's values are lost while the caller goes on with the next batch.
                    command.ExecuteNonQuery();
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Same statement builder as BulkUpdate, but writing to distributed_monitoring_extra.
        /// Parameter naming, rounding, the ZEROTIME marker and the swallowed errors behave the same
        /// way.
        /// </summary>
        private static void BulkUpdateExtra(MySqlConnection connection, uint segmentId, List<DistValue> values, int? round, int counter, DateTime time)
        {
            try
            {
                if (values.Count == 0)
                {
                    return;
                }

                StringBuilder builder = new StringBuilder();
                using (var command = new MySqlCommand())
                {
                    command.Connection = connection;

                    for (int i = 0; i < values.Count; ++i)
                    {
                        String varV = String.Format("@v{0}", i);
                        String varS = String.Format("@s{0}", i);
                        String varD = String.Format("@d{0}", i);
                        // The table name is the only difference from the statement built in
                        // BulkUpdate.
                        builder.AppendLine(String.Format("insert into distributed_monitoring_extra (value,updatetime,id_segment,distance) values ({0}, @timenow, {1}, {2}) on duplicate key update  updatetime=fn_SwitchTime(value,{0},updatetime,@timenow), value={0}, id_segment={1}, distance={2};", varV, varS, varD));
                        if (round.HasValue)
                        {
                            command.Parameters.AddWithValue(varV, Math.Round(values[i].Value, round.Value));
                        }
                        else
                        {
                            command.Parameters.AddWithValue(varV, values[i].Value);
                        }

                        command.Parameters.AddWithValue(varS, segmentId);
                        command.Parameters.AddWithValue(varD, values[i].Distance);
                    }

                    // Bound to the marker, which InsertDistValuesExtra later replaces with the
                    // real time.
                    command.Parameters.AddWithValue("@timenow", ZEROTIME);
                    command.CommandText = builder.ToString();
                    command.ExecuteNonQuery();
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Получает все докзаничесике объекты, измеренные через устройства контроля температуры.
        /// </summary>
        /// <returns></returns>
        public static List<DistObject> GetDistObjects()
        {
            // Builds the object, segment and joint tree in two passes over one connection. The
            // first pass reads all segments grouped by object; the second attaches joints by
            // segment id. There is no try block, so errors propagate.
            List<DistObject> objs = new List<DistObject>();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand("select * from distributed_segment", connection))
                {
                    using (DataTable tbl = new DataTable())
                    {
                        tbl.Load(command);
                        // Objects are keyed by id_distributed_object, and each object's segments
                        // are added in ascending order of the order column.
                        foreach (var i in tbl.Rows.OfType<DataRow>().GroupBy(i => i.GetCellAs<uint>("id_distributed_object")))
                        {
                            DistObject obj = new DistObject();
                            obj.Id = i.Key;
                            foreach (var j in i.OrderBy(r => r.GetCellAs<int>("order")))
                            {
                                DistSegment seg = new DistSegment(obj);
                                seg.Id = j.GetCellAs<uint>("id");
                                seg.Channel = j.GetCellAs<uint>("device_channel");
                                seg.DeviceId = j.GetCellAs<uint>("id_device");
                                seg.From = j.GetCellAs<double>("segment_start");
                                seg.To = j.GetCellAs<double>("segment_end");
                                seg.Order = j.GetCellAs<int>("order");
                                seg.Offset = j.GetCellAs<int>("offset");
                                // The settings XML is parsed only when the column is not NULL.
                                // Otherwise the segment keeps whatever Settings its constructor
                                // set.
                                if (!j.IsNull("settings"))
                                {
                                    seg.Settings = CableTemperatureSettings.FromXml(j.GetCellAs<String>("settings"));
                                }
                                obj.Segments.Add(seg);
                            }

                            objs.Add(obj);
                        }
                    }
                }

                using (var command = new MySqlCommand("select id_segment,joint_type,distance from distributed_segment_joint", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            uint id = reader.GetUInt32("id_segment");
                            // Each joint searches all segments of all objects one by one. A joint
                            // whose segment id is not among them is skipped.
                            DistSegment rs = objs.SelectMany(i => i.Segments).FirstOrDefault(s => s.Id == id);
                            if (rs != null)
                            {
                                rs.Joints.Add(new Joint() { Distance = reader.GetDouble("distance"), Type = reader.GetInt32("joint_type") });
                            }
                        }
                    }
                }
            }

            return objs;
        }

        /// <summary>
        /// Получает реле
        /// </summary>
        /// <returns></returns>
        public static List<RelayEntry> GetRelays()
        {
            try
            {
                List<RelayEntry> result = new List<RelayEntry>();
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (var command = new MySqlCommand("select * from dat_relay", connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Builds a relay from each dat_relay row. v_min and v_max become
                                // Min and Max, and the id columns are read as unsigned.
                                RelayEntry r = new RelayEntry()
                                {
                                    Id = reader.GetUInt32("id"),
                                    SignalId = reader.GetUInt32("id_item"),
                                    DriverId = reader.GetUInt32("id_driver"),
                                    RelayDeviceId = reader.GetUInt32("id_relaydevice"),
                                    RelayKey = reader.GetUInt32("relay_key"),
                                    ActionType = (RelayActionType)reader.GetUInt32("action_type"),
                                    Min = reader.GetFloat("v_min"),
                                    Max = reader.GetFloat("v_max")
                                };

                                // Interval and Delay stay at their defaults when their columns are
                                // NULL. Stored values are whole seconds.
                                if (!reader.IsNull("trigger_time_s"))
                                {
                                    r.Interval = TimeSpan.FromSeconds(reader.GetUInt32("trigger_time_s"));
                                }

                                if (!reader.IsNull("trigger_delay_s"))
                                {
                                    r.Delay = TimeSpan.FromSeconds(reader.GetUInt32("trigger_delay_s"));
                                }

                                // Any non-zero relay_value maps to true.
                                r.ConditionValue = reader.GetUInt32("relay_value") != 0;
                                result.Add(r);
                            }
                        }
                    }
                }

                // Relays whose signal appears in GetConfirmable are marked as having active
                // thresholds and then checked. GetConfirmable returns distinct ids, so each relay
                // is matched at most once. GetConfirmable runs after the first connection is
                // closed and opens its own.
                foreach (var i in result.Join(GetConfirmable(), a => a.SignalId, b => b, (a, b) => a))
                {
                    i.HasActiveThresholds = true;
                    i.Check();
                }

                return result;
            }
            catch
            {
                // Any failure, including one thrown by Check, returns an empty list and discards
                // the relays already read.
                return new List<RelayEntry>();
            }
        }

        /// <summary>
        /// Получает идентификаторы сигналов, для которых установлены уставки и необходимо создавать сообщения
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<UInt32> GetConfirmable()
        {
            // Signals that have at least one setpoint row and create_message = 1.
            var query = " SELECT DISTINCT  dat_item.id_item  FROM dat_item_setpoint  INNER JOIN dat_item  ON dat_item_setpoint.id_item = dat_item.id_item  WHERE dat_item.create_message = 1";
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    List<UInt32> result = new List<UInt32>();
                    using (var command = new MySqlCommand(query, connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(reader.GetUInt32("id_item"));
                            }
                        }
                    }

                    return result;
                }
            }
            catch
            {
                // On error an empty array is returned, so GetRelays marks no relay as having
                // thresholds.
                return new UInt32[0];
            }
        }

        /// <summary>
        /// Вставляет данные о приеме слепка в БД
        /// </summary>
        /// <param name="idDevice">
        /// ID устройства
        /// </param>
        /// <param name="savetime">
        /// Время приема
        /// </param>
        /// <param name="channel">
        /// Канал, на котором отображается слепок
        /// </param>
        /// <param name="type">
        /// Тип слепка
        /// </param>
        public static void InsertDatSignalInfo(Int64 idDevice, DateTime savetime, UInt16 channel, Byte type = 0)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    // Records one received data set for a device, channel and type. type defaults
                    // to 0. Errors are swallowed.
                    using (var command = new MySqlCommand("insert into dat_signals_info (id_device,savetime,channel,type) values (@id_devicel,@savetime,@channel,@type)",

                        connection))
                    {
                        command.Parameters.AddWithValue("@id_devicel", idDevice);
                        command.Parameters.AddWithValue("@savetime", savetime);
                        command.Parameters.AddWithValue("@channel", channel);
                        command.Parameters.AddWithValue("@type", type);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Возвращает список идентификаторов объектов, работа которых была приостановлена
        /// </summary>
        /// <returns>Список идентификаторов объектов</returns>
        public static List<UInt32> GetInactiveDeviceKeys()
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    List<UInt32> result = new List<UInt32>();
                    // Unique numbers of online devices that have an open DEVICE alarm message with
                    // a state row equal to 2. DISTINCT keeps each device once.
                    using (var command = new MySqlCommand("SELECT DISTINCT dat_device.unique_number FROM alarm_state Inner Join alarm_message ON  alarm_state.id_message = alarm_message.id Inner Join dat_device ON  alarm_message.id_obj = dat_device.id_device WHERE  alarm_state.state = 2 and alarm_message.type_obj = 'DEVICE' and dat_device.online=1 and alarm_message.date_end is NULL ORDER BY alarm_message.date_end ", connection))
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(reader.GetUInt32("unique_number"));
                            }
                        }
                    }

                    return result;
                }
            }
            catch
            {
                // Errors give an empty list, the same result as "no device matches".
                return new List<UInt32>();
            }
        }

        public static List<DistValueTime> GetDistValues(DateTime time, UInt32 iddo, bool extra)
        {
            List<DistValueTime> values = new List<DistValueTime>();
            try
            {
                // extra selects the table; the two names written here are the only values placed
                // into the SQL text.
                String table = "distributed_monitoring";
                if (extra)
                {
                    table = "distributed_monitoring_extra";
                }

                // Returns all points of every segment of the distributed object with updatetime
                // after time and a non-NULL value. Points cleared by SetNullDistValues are
                // therefore left out.
                String stmt = "SELECT  " + table + ".distance,  " + table + ".value,  " + table + ".updatetime FROM " + table + "  INNER JOIN distributed_segment ON " + table + ".id_segment = distributed_segment.id INNER JOIN distributed_measure_object ON distributed_segment.id_distributed_object = distributed_measure_object.id WHERE  distributed_measure_object.id = @iddo AND " + table + ".updatetime > @time and " + table + ".value is not null";
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand(stmt, connection))
                    {
                        command.Parameters.AddWithValue("@time", time);
                        command.Parameters.AddWithValue("@iddo", iddo);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                values.Add(new DistValueTime()
                                {
                                    Dist = reader.GetInt32("distance"),
                                    Value = reader.GetDouble("value"),
                                    Time = reader.GetDateTime("updatetime")
                                });
                            }
                        }
                    }
                }

                return values;
            }
            catch
            {
                // On error the list holds whatever rows were read before the failure, so a partial
                // result looks like a complete one.
                return values;
            }
        }

        /// <summary>
        /// Получает все последние значения онлайн значений с программной величенй
        /// </summary>
        /// <param name="from">Дата-время, до которого необходимо выполнить выборку</param>
        /// <returns></returns>
        public static List<ComplexValue> GetLastOnlineValues(DateTime from)
        {
            try
            {
                List<ComplexValue> result = new List<ComplexValue>();
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    // Links each online value through its item's root group to the owning device,
                    // so every value carries its address and the device's unique number.
                    using (var command = new MySqlCommand(" SELECT dat_measures_online.* ,dat_item.addr, dat_device.unique_number " +
                        " FROM dat_measures_online" +
                        " INNER JOIN dat_item " +
                        " ON dat_measures_online.id_item = dat_item.id_item " +
                        " INNER JOIN dic_group" +
                        " ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                        " INNER JOIN dat_device_group " +
                        " ON dat_device_group.id_group = dic_group.id_group " +
                        " INNER JOIN dat_device" +
                        " ON dat_device_group.id_device = dat_device.id_device" +
                        " WHERE dat_measures_online.updatetime>@time", connection))
                    {
                        // Filters on updatetime, the local time of the last AppendOnline write,
                        // not on the reading time savetime.
                        command.Parameters.AddWithValue("@time", from);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(new ComplexValue()
                                {
                                    SignalId = reader.GetUInt32("id_item"),
                                    Address = reader.GetInt32("addr"),
                                    Device = reader.GetInt32("unique_number"),
                                    State = reader.GetInt32("state"),
                                    ChangeTime = reader.GetDateTime("updatetime"),
                                    Time = reader.GetDateTime("savetime"),
                                    Value = reader.GetDouble("value")
                                });
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                // Errors give an empty list.
                return new List<ComplexValue>();
            }
        }

        public static void AppendLastSignalTime(Int64 deviceId, DateTime savetime)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Upsert of the device's last reception time: update the existing row, and
                    // insert one only when no row matched.
                    using (var command = new MySqlCommand("update dat_signals_time set savetime=@savetime where id_device=@id_device", connection))
                    {
                        command.Parameters.AddWithValue("@id_device", deviceId);
                        command.Parameters.AddWithValue("@savetime", savetime);
                        if (command.ExecuteNonQuery() > 0)
                        {
                            return;
                        }
                    }

                    using (var command = new MySqlCommand("insert into dat_signals_time (id_device,savetime) values (@id_device, @savetime)", connection))
                    {
                        command.Parameters.AddWithValue("@id_device", deviceId);
                        command.Parameters.AddWithValue("@savetime", savetime);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        public static void CheckDatSignalTime()
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Loads dat_signals_time first, then for each device looks in dat_signals for
                    // a later savetime with type below 65535. The stored time only ever moves
                    // forward, because earlier times are not considered.
                    using (DataTable tbl = new DataTable())
                    {
                        using (var command = new MySqlCommand("select * from dat_signals_time", connection))
                        {
                            tbl.Load(command);
                        }

                        foreach (var row in tbl.Rows.OfType<DataRow>())
                        {
                            UInt32 deviceId = row.GetCellAs<UInt32>("id_device");
                            using (var command = new MySqlCommand("select max(savetime) from dat_signals where id_device=@id_device and savetime>@savetime and type<65535", connection))
                            {
                                command.Parameters.AddWithValue("@id_device", deviceId);
                                command.Parameters.AddWithValue("@savetime", row.GetCellAs<DateTime>("savetime"));
                                var tm = command.ExecuteScalar();
                                if (tm is DateTime)
                                {
                                    var time = (DateTime)tm;
                                    // Each advance goes through AppendLastSignalTime, which opens
                                    // its own connection while this one stays open.
                                    AppendLastSignalTime(deviceId, time);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Время последнего приема из dat_signals_time
        /// </summary>
        /// <param name="deviceId">Идентификатор устройства</param>
        /// <param name="connection">Подключение к БД</param>
        /// <returns>Время последнего приема, занесеного в dat_signals_time или null если <paramref name="deviceId"/> незарегистирован</returns>
        public static DateTime? GetLastSavetimeFromLastSavetimeTable(uint deviceId, MySqlConnection connection)
        {
            try
            {
                // Uses the caller's open connection and leaves it open. Returns null for an
                // unknown device, a non-DateTime value or an error.
                using (var command = new MySqlCommand("select savetime from dat_signals_time where id_device=@id_device limit 1;", connection))
                {
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    var result = command.ExecuteScalar();
                    if (result is DateTime)
                    {
                        return (DateTime)result;
                    }
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static void AppendOnline(MySqlConnection connection, long id, double value, int state, DateTime dt, long deviceId)
        {
            try
            {
                // updatetime is the local time of this write and is separate from dt, the reading
                // time. GetLastOnlineValues filters on updatetime.
                var updatetime = DateTime.Now;
                using (var command = new MySqlCommand("update dat_measures_online set value=@value,state=@state,savetime=@savetime,updatetime=@updatetime where id_item=@id_item", connection))
                {
                    command.Parameters.AddWithValue("@id_item", id);
                    command.Parameters.AddWithValue("@savetime", dt);
                    command.Parameters.AddWithValue("@value", value);
                    command.Parameters.AddWithValue("@state", state);
                    command.Parameters.AddWithValue("@updatetime", updatetime);
                    // Upsert keyed by id_item. deviceId is used only when the insert creates the
                    // row.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        return;
                    }
                }

                using (var command = new MySqlCommand("insert into dat_measures_online (id_device,id_item,savetime,updatetime,value,state) values (@id_device, @id_item,@savetime,@updatetime,@value,@state)", connection))
                {
                    command.Parameters.AddWithValue("@id_item", id);
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    command.Parameters.AddWithValue("@savetime", dt);
                    command.Parameters.AddWithValue("@value", value);
                    command.Parameters.AddWithValue("@state", state);
                    command.Parameters.AddWithValue("@updatetime", updatetime);

                    command.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Добавляет значение в архив
        /// </summary>
        /// <param name="id">ID регистра </param>
        /// <param name="value">Значение</param>
        /// <param name="state">Состояние</param>
        /// <param name="savetime">Время</param>
        /// <param name="onlineValuesOnly">Признак того, что необходимо записать значение только в онлайн, без записи в архив</param>
        /// <param name="isArchiveGroup">Признак того, что группа регистров архивная</param>
        /// <param name="absChange">
        /// Абсолютное изменение
        /// </param>
        /// <param name="deviceId">
        /// Идентификатор устройства
        /// </param>
        /// <returns></returns>
        public static bool AddMeasure(Int64 id, Double value, Int32 state, DateTime savetime, bool onlineValuesOnly, bool isArchiveGroup, double absChange, long deviceId)
        {
            // Non-finite values are rejected before any write, including the online row.
            if (Double.IsNaN(value) || Double.IsInfinity(value))
            {
                return false;
            }

            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    try
                    {
                        // Values of archive groups skip the change check: each one is appended,
                        // unless onlineValuesOnly is set.
                        if (isArchiveGroup)
                        {
                            if (onlineValuesOnly)
                            {
                                // DeleteMeasure removes every archived row of the item, not just
                                // one. The method then reports true, and the finally block still
                                // writes the online row.
                                DeleteMeasure(id, connection);
                                return true;
                            }

                            return AppendValue(id, value, state, savetime, connection);
                        }

                        // For other groups, a value close to the last stored one and less than 3
                        // hours newer is not archived (see SkipNeeded). The method then returns
                        // false, although the online row below is still updated.
                        if (SkipNeeded(id, value, connection, absChange, savetime))
                        {
                            return false;
                        }

                        if (onlineValuesOnly)
                        {
                            DeleteMeasure(id, connection);
                            return true;
                        }

                        return AppendValue(id, value, state, savetime, connection);
                    }
                    finally
                    {
                        // Runs on every path of the inner try, including skip, delete and
                        // exceptions, so the online row always tracks the latest value.
                        // AppendOnline swallows its own errors. An exception from the inner block
                        // still reaches the outer catch afterwards.
                        AppendOnline(connection, id, value, state, savetime, deviceId);
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors are logged and reported as false, the same as a skipped value.
                OutDebugMessage(exc);

                return false;
            }
        }

        public static bool AppendValue(long id, double value, int state, DateTime savetime, MySqlConnection connection)
        {
            // Appends one archive row on the caller's connection. The method returns true whenever
            // it returns at all, since failures throw.
            using (var command = new MySqlCommand("INSERT INTO dat_measures (id_item, savetime, value, state) Values(@ID_ITEM, @DATE, @VALUE, @STATE)", connection))
            {
                command.Parameters.AddWithValue("@ID_ITEM", id);
                command.Parameters.AddWithValue("@VALUE", value);
                command.Parameters.AddWithValue("@DATE", savetime);
                command.Parameters.AddWithValue("@STATE", state);
                command.ExecuteNonQuery();
                return true;
            }
        }

        public static Dictionary<int, int> DeviceItemAddresses(int deviceId)
        {
            try
            {
                Dictionary<int, int> result = new Dictionary<int, int>();
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    // Maps id_item to addr for every item whose root group belongs to the device.
                    // Dictionary.Add throws on a repeated id_item, and the catch then returns null
                    // for the whole device.
                    using (var command = new MySqlCommand(@"  SELECT dat_item.id_item ,dat_item.addr FROM dat_item " +
                        " INNER JOIN dic_group " +
                        " ON fn_GetRootGroup(dat_item.id_group) = dic_group.id_group " +
                        " INNER JOIN dat_device_group " +
                        " ON dat_device_group.id_group = dic_group.id_group" +
                        " where id_device=@id", connection))
                    {
                        command.Parameters.AddWithValue("@id", deviceId);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(reader.GetInt32("id_item"), reader.GetInt32("addr"));
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        public static void DropStoredData(String key)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // key is quoted with backticks because KEY is a reserved word in MySQL.
                    using (var command = new MySqlCommand("delete from data_store where `key`=@key", connection))
                    {
                        command.Parameters.AddWithValue("@key", key);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Iterator method: no connection is opened until the caller starts enumerating. The
        /// connection and reader stay open until enumeration finishes or the enumerator is
        /// disposed, and each new enumeration runs the query again.
        /// </summary>
        public static IEnumerable<CodePattern> GetCodePatterns(int patternId)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                using (var command = new MySqlCommand("SELECT " +
                        " * FROM complex_signal where id_complex_signal=@id", connection))
                {
                    command.Parameters.AddWithValue("@id", patternId);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            yield return new CodePattern()
                            {
                                Id = reader.GetInt32("id_complex_signal"),
                                Code = reader.GetString("function")
                            };
                        }
                    }
                }
            }
        }

        public static List<CodeRelatedItem> GetCodeRelatedItems()
        {
            // The query runs while the lock is held, so callers that arrive during a reload wait
            // for it. Example: a call 31 seconds after the last build reloads, while one 20
            // seconds after returns the cached list.
            lock (functionLock)
            {

                if (cachedFunctions == null || cachedFunctions.IsExpired(TimeSpan.FromSeconds(30)))
                {
                    cachedFunctions = new CacheEntry<List<CodeRelatedItem>>(GetCodeRelatedItemsInternal());
                }
                // Returns the shared cached list itself. Changes a caller makes to it are seen by
                // other callers until the next reload.
                return cachedFunctions.Item;
            }
        }

        private static List<CodeRelatedItem> GetCodeRelatedItemsInternal()
        {
            List<CodeRelatedItem> result = new List<CodeRelatedItem>();
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Links each complex-signal item to the device that owns its item's root group, so
                // every entry carries that device's unique number and internal id.
                using (var command = new MySqlCommand("SELECT complex_signal_item.id, complex_signal_item.id_complex_signal, complex_signal_item.id_item,  complex_signal_item.related_item_device_key,  complex_signal_item.related_item_address, complex_signal_item.variable, dat_item.addr, dat_device.unique_number,dat_device.id_device, dat_item.create_message " +
                " FROM complex_signal_item " +
                " INNER JOIN" +
                " dat_item ON complex_signal_item.id_item = dat_item.id_item" +
                " INNER JOIN" +
                " dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                " INNER JOIN" +
                " dat_device_group ON dic_group.id_group = dat_device_group.id_group" +
                "  INNER JOIN" +
                " dat_device ON dat_device_group.id_device = dat_device.id_device", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        UInt32 key = 0;
                        while (reader.Read())
                        {
                            key = reader.GetUInt32("unique_number");
                            result.Add(new CodeRelatedItem()
                            {
                                Id = reader.GetInt32("id"),
                                CreateMessage=reader.GetInt32("create_message")>0,
                                SignalAddress = reader.GetInt32("addr"),
                                Name = reader.GetString("variable"),
                                IdComplexSignal = reader.GetInt32("id_complex_signal"),
                                RelatedDeviceKey = reader.IsNull("related_item_device_key") ? (int)key : reader.GetInt32("related_item_device_key"),
                                RelatedItemAddress = reader.GetInt32("related_item_address"),
                                SignalId = reader.GetUInt32("id_item"),
                                ParentDeviceUniqueKey = key,
                                DeviceId=reader.GetUInt32("id_device")
                            });
                        }
                    }
                }

                return result;
            }

        }

        /// <summary>
        /// Получает из БД блоки данных, полученные от устройства
        /// </summary>
        /// <param name="deviceKey">Номер устройства, данные от которого необходимо
        /// получить</param>
        /// <param name="savetime">Отметка времени приёма данных</param>
        /// <returns>Список данных. Если данных нет, или произошла ошибка, то возвращается пустой список</returns>
        public static List<F73Block> GetDataBlocks(UInt32 deviceKey, DateTime savetime)
        {
            List<F73Block> result = new List<F73Block>();
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                // Loads every block stored for the device at exactly savetime. There is no try
                // block, so errors propagate.
                using (var command = new MySqlCommand(" SELECT dat_signals.value,dat_signals.type,dat_signals.archived,dat_signals.savetime " +
                    " FROM dat_signals " +
                    "  INNER JOIN dat_device " +
                    " ON dat_signals.id_device = dat_device.id_device" +
                    " WHERE (dat_device.unique_number=@deviceKey) AND (dat_signals.savetime=@savetime)", connection))
                {
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    command.Parameters.AddWithValue("@savetime", savetime);
                    DataTable tbl = new DataTable();
                    tbl.Load(command);
                    foreach (DataRow row in tbl.Rows.Cast<DataRow>())
                    {
                        // archived above 0 becomes true. SaveTime is set from the argument, which
                        // equals the row's savetime because of the WHERE clause.
                        result.Add(new F73Block(row["value"] as Byte[], Convert.ToInt32(row["type"]), Convert.ToInt32(row["archived"]) > 0) { SaveTime = savetime });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Получает время последнего приема из архивной группы
        /// </summary>
        /// <param name="deviceId">Несистемный идентификатор устройства</param>
        /// <param name="connection">Открытое подключение к библиотеке, в которое будет записано значение</param>
        /// <returns>Время приема или 31.12.2005 00:00:00</returns>
        public static DateTime GetDateTimeFromArchiveGroup(long deviceId, MySqlConnection connection)
        {
            try
            {
                // Newest archived measurement time among items whose own group has type 2 or 3,
                // for the device linked to the root group. The +0 compares the column's numeric
                // value.
                using (var command = new MySqlCommand(" SELECT  MAX(dat_measures.savetime) AS maxTime" +
                    " FROM    dat_measures " +
                    " INNER JOIN dat_item  " +
                    " ON dat_measures.id_item = dat_item.id_item" +
                    " INNER JOIN dic_group   " +
                    "  ON dat_item.id_group = dic_group.id_group " +
                    " INNER JOIN dat_device_group   " +
                    "  ON dat_device_group.id_group = fn_getRootGroup(dic_group.id_group) " +
                    " WHERE (dic_group.type+0 IN (2,3)) AND (dat_device_group.id_device=@ID_DEVICE)", connection))
                {
                    command.Parameters.AddWithValue("@ID_DEVICE", deviceId);
                    object value = command.ExecuteScalar();
                    if (value == null || value == DBNull.Value)
                    {
                        // No archived rows give a fixed fallback date, which
                        // GetSavetimeFromDatSignals passes on as "no data". Errors return the same
                        // date.
                        return new DateTime(2005, 12, 31);
                    }

                    return Convert.ToDateTime(value);
                }
            }
            catch
            {
                return new DateTime(2005, 12, 31);
            }
        }

        private static List<KeyValuePair<Int64, String>> AttributesByDevice(Int64 deviceId, MySqlConnection connection)
        {
            List<KeyValuePair<Int64, String>> result = new List<KeyValuePair<Int64, string>>();

            // Columns are read by position: 0 is id_attribute and 1 is s_value. A NULL s_value
            // makes GetString throw, and the exception goes to the caller.
            using (var command = new MySqlCommand(@"select id_attribute,s_value from dat_device_attribute where id_device=@id_device", connection))
            {
                command.Parameters.AddWithValue("@id_device", deviceId);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        result.Add(new KeyValuePair<Int64, string>(reader.GetUInt32(0), reader.GetString(1)));
                    }
                }
            }

            return result;
        }

        private static DataTable GetDevices(MySqlConnection connection, Nullable<Int64> deviceId)
        {
            // With an id, that one device is returned whether online or not. Without one, every
            // device with online = 1 is returned.
            var stmt = "SELECT id_device, s_type,s_name, addr, rate, time_offset, unique_number FROM dat_device ";
            if (deviceId.HasValue)
            {
                stmt += "where id_device = @deviceId";
            }
            else
            {
                stmt += "where online = 1";
            }

            using (var command = new MySqlCommand(stmt, connection))
            {
                if (deviceId.HasValue)
                {
                    command.Parameters.AddWithValue("@deviceId", deviceId.Value);
                }
                DataTable data = new DataTable();
                data.Load(command);
                return data;
            }
        }

        public static List<KeyValuePair<int, string>> GetSclPathsOfSignals(params long[] signalIds)
        {
            List<KeyValuePair<int, string>> result = new List<KeyValuePair<int, string>>();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Returns (address, sclpath) pairs for the given item ids, skipping items with no
                // path. The ids are written into the SQL text as numbers. There is no try block,
                // so errors propagate.
                using (var command = new MySqlCommand("SELECT addr,sclpath FROM dat_item WHERE sclpath IS NOT NULL AND sclpath<>'' AND id_item in (" + String.Join(", ", signalIds) + ")", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(new KeyValuePair<int, string>(reader.GetInt32("addr"), reader.GetString("sclpath")));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Получает информацию об устройствах, необходимую для дальнейшей работы
        /// </summary>
        /// <param name="mode">Получаемые устройства. По умолчанию - получать все, кроме устройств с режимами <see cref="JalvaRel.Server.DB.DeviceQueryMode.Iec608705104"/> и <see cref="JalvaRel.Server.DB.DeviceQueryMode.Iec61850"/></param>
        /// <returns></returns>
        public static List<DeviceInfo> GetDeviceInfo(DeviceQueryMode mode)
        {
            List<DeviceInfo> result = new List<DeviceInfo>();

            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // The block list and the abs-change list are read once and shared by all devices
                // in this call.
                List<long> blockList = GetBlockList(null, connection);
                List<Tuple<UInt32, Double>> abcChangeList = GetAbsChangeList(connection);

                using (DataTable data = GetDevices(connection, null))
                {
                    foreach (DataRow row in data.Rows)
                    {
                        DeviceInfo d = CreateDevice(row, connection);

                        string dataType;
                        // Attribute 19 is compared with the protocol names below and stays null
                        // when the device lacks it.
                        d.Attributes.TryGetValue(19, out dataType);

                        bool test = true;
                        bool c104 = false;

                        string sc104;

                        if (d.Attributes.TryGetValue(15, out sc104))
                        {
                            // Attribute 15 sets the flag when it is "1" or any positive integer.
                            // Any other non-numeric text makes Convert.ToInt32 throw, and since
                            // there is no try, the exception leaves GetDeviceInfo.
                            c104 = (sc104 == "1") || Convert.ToInt32(sc104) > 0;
                        }

                        // Iec608705104 takes devices flagged by attribute 15 or of the 104 master
                        // type. Iec61850 takes only the MMS client type. Every other mode takes
                        // devices that are neither flagged nor of the 104 master type, and that
                        // does not exclude MMS client devices.
                        switch (mode)
                        {
                            case DeviceQueryMode.Iec608705104:
                                test = c104 || (dataType == "IEC 60870-5-104 Master");
                                break;
                            case DeviceQueryMode.Iec61850:
                                test = (dataType == "IEC 61850 MMS Client");
                                break;
                            default:
                                test = !c104 && (dataType != "IEC 60870-5-104 Master");
                                break;
                        }

                        if (test)
                        {
                            // Registers are loaded with RegisterQueryMode.IgnoreDiagnostic
                            // whatever the mode, so diagnostic groups are never included here.
                            AddDeviceRedisters(connection, d, RegisterQueryMode.IgnoreDiagnostic, blockList, abcChangeList);
                            result.Add(d);
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Получает идентификаторы объектов, связанных с устройством, включая идентификатор устройства
        /// </summary>
        /// <param name="deviceKey">Номер устройства</param>
        /// <returns></returns>
        public static List<uint> GetDeviceObjects(long deviceKey)
        {
            try
            {
                List<uint> result = new List<uint>();

                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Object ids linked to the device through dat_device_virtual plus the device's
                    // own object. UNION drops duplicates, so an object listed both ways appears
                    // once.
                    using (var command = new MySqlCommand("SELECT dat_device_virtual.id_object FROM dat_device_virtual " +
                          " INNER JOIN dat_device " +
                          " ON dat_device_virtual.id_device = dat_device.id_device" +
                          " WHERE dat_device.unique_number = @deviceKey " +
                          "UNION " +
                          "SELECT dat_device.id_object FROM dat_device WHERE unique_number=@deviceKey", connection))
                    {
                        command.Parameters.AddWithValue("@deviceKey", deviceKey);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(reader.GetUInt32(0));
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                // Null on failure, and an empty list when the key matches no device.
                return null;
            }
        }

        /// <summary>
        /// Получает привязанные к каналам настройки. Каждый элемент списка соответствует отдельному каналу
        /// </summary>
        /// <param name="deviceUniqueKey">Номер устройства</param>
        /// <returns></returns>
        public static List<GroupChanelSettings> GetGroupChannelSettings(Int64 deviceUniqueKey)
        {
            List<GroupChanelSettings> result = new List<GroupChanelSettings>();

            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Only groups with a channel, linked through their root group to this device, and
                // only groups that have settings rows because of the inner join.
                using (var command = new MySqlCommand("SELECT dic_group.id_group, dic_group.channel,dat_group_settings.s_key,dat_group_settings.s_value FROM dat_device_group " +
                    "INNER JOIN dic_group ON dat_device_group.id_group = fn_getRootGroup(dic_group.id_group) " +
                    "INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                    "INNER JOIN dat_group_settings ON dat_group_settings.id_group = dic_group.id_group" +
                    " WHERE dic_group.channel IS NOT NULL AND dat_device.unique_number = @deviceKey", connection))
                {
                    command.Parameters.AddWithValue("@deviceKey", deviceUniqueKey);
                    using (DataTable data = new DataTable())
                    {
                        data.Load(command);
                        // Rows are grouped by channel value, and each group becomes one
                        // GroupChanelSettings entry.
                        foreach (var g in data.Rows.Cast<DataRow>().GroupBy(r => r["channel"]))
                        {
                            GroupChanelSettings s = new GroupChanelSettings() { Channel = Convert.ToUInt32(g.Key) };
                            foreach (DataRow i in g)
                            {
                                // GroupId ends up as the id_group of the last row of the channel.
                                // If several groups share a channel, only one id is kept.
                                s.GroupId = Convert.ToUInt32(i["id_group"]);

                                String key = i["s_key"] as String;
                                // The first value seen for a key wins; later rows with the same
                                // key are ignored.
                                if (!s.Settings.ContainsKey(key))
                                {
                                    s.Settings.Add(key, i["s_value"] as String);
                                }
                            }

                            result.Add(s);
                        }
                    }
                }
            }

            return result;
        }

        public static String GetObjectSettingByKey(long idObject, String key)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand("select s_value from dic_object_settings where id_object=@id_object and s_key=@s_key limit 1;", connection))
                    {
                        command.Parameters.AddWithValue("@id_object", idObject);
                        command.Parameters.AddWithValue("@s_key", key);
                        // Returns null when there is no row, when the value is not a string, or on
                        // error.
                        return command.ExecuteScalar() as String;
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        public static Dictionary<uint, List<HistoryItem>> GetHistoryByChannels(uint deviceKey, DateTime from, DateTime to, IEnumerable<UInt32> channels, IEnumerable<int> addresses)
        {
            Dictionary<uint, List<HistoryItem>> result = new Dictionary<uint, List<HistoryItem>>();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Addresses and channels are deduplicated and written into the SQL text. The
                // timeout is 300 seconds. Both time bounds are exclusive.
                using (var command = new MySqlCommand(String.Format("SELECT dat_item.id_item, dat_item.channel, dat_measures.savetime,  dat_measures.value  FROM dat_measures INNER JOIN dat_item ON dat_measures.id_item = dat_item.id_item  INNER JOIN dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group  INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group  INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device  WHERE (dat_item.addr IN ({0})) AND (dat_item.channel IN ({1})) AND dat_device.unique_number = @deviceKey  AND (dat_measures.savetime>@from) AND (dat_measures.savetime<@to) order by dat_measures.savetime", String.Join(",", addresses.Distinct()), String.Join(",", channels.Distinct())), connection))
                {
                    command.CommandTimeout = 300;
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    command.Parameters.AddWithValue("@from", from);
                    command.Parameters.AddWithValue("@to", to);
                    using (DataTable data = new DataTable())
                    {
                        data.Load(command);
                        // Rows are grouped by the item's channel. Each channel's list is sorted by
                        // time, although the SQL already orders by savetime.
                        foreach (var g in data.Rows.Cast<DataRow>().GroupBy(r => Convert.ToUInt32(r["channel"])))
                        {
                            result.Add(g.Key, new List<HistoryItem>(g.Select(r => new HistoryItem() { Value = Convert.ToDouble(r["value"]), SignalId = Convert.ToInt32(r["id_item"]), Time = Convert.ToDateTime(r["savetime"]) }).OrderBy(h => h.Time)));
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Получает значения за период
        /// </summary>
        /// <param name="address">Адрес регистра</param>
        /// <param name="deviceKey">Номер устройства</param>
        /// <param name="from">Начало периода</param>
        /// <param name="to">Конец периода</param>
        /// <returns>Список записей из БД</returns>
        internal static List<HistoryItem> GetHistoryConverted(uint address, long deviceKey, DateTime from, DateTime to)
        {
            // Identity selector: the HistoryItem values are returned unchanged.
            return GetHistoryAs(address, deviceKey, from, to, v => v);
        }

        /// <summary>
        /// Получает значения за период
        /// </summary>
        /// <param name="address">Адрес регистра</param>
        /// <param name="deviceKey">Номер устройства</param>
        /// <param name="from">Начало периода</param>
        /// <param name="to">Конец периода</param>
        /// <param name="selector">Фабрика создания выходных значений</param>
        /// <returns>Возвращает список, сформированный при помощи <paramref name="selector"/> из внутреннего значения</returns>
        public static List<T> GetHistoryAs<T>(uint address, long deviceKey, DateTime from, DateTime to, Func<HistoryItem, T> selector) where T : ISignalValue
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                List<T> result = new List<T>();
                connection.Open();
                UInt32 signalId = 0;
                // First resolves one item id for the address on the device. If none exists, the
                // empty result is returned without querying measurements.
                using (var command = new MySqlCommand(" SELECT id_item " +
                    "FROM dat_item " +
                    " INNER JOIN dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                    "INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group " +
                    "INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                    " WHERE (dat_item.addr = @address) AND (dat_device.unique_number = @deviceKey)" +
                    " LIMIT 1", connection))
                {
                    command.Parameters.AddWithValue("@address", address);
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    var value = command.ExecuteScalar() as IConvertible;
                    if (value != null)
                    {
                        signalId = Convert.ToUInt32(value);
                    }
                    else
                    {
                        return result;
                    }
                }

                // from is exclusive and to is inclusive, unlike GetHistoryByChannels, which
                // excludes both. A value saved exactly at to is included here.
                using (var command = new MySqlCommand(" SELECT dat_measures.savetime,  dat_measures.VALUE,  dat_measures.STATE " +
                                                       " FROM dat_measures WHERE id_item = @id_item" +
                                                       " AND (dat_measures.savetime > @from)" +
                                                       " AND (dat_measures.savetime <= @to)" +
                                                       " ORDER BY dat_measures.savetime", connection))
                {
                    command.CommandTimeout = 300;
                    command.Parameters.AddWithValue("@id_item", signalId);
                    command.Parameters.AddWithValue("@from", from);
                    command.Parameters.AddWithValue("@to", to);
                    using (new DataTable())
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var hit = new HistoryItem()
                                {
                                    Value = reader.GetDouble("value"),
                                    State = reader.GetInt32("state"),
                                    Time = reader.GetDateTime("savetime")
                                };
                                // selector turns each HistoryItem into the caller's type;
                                // GetHistoryConverted passes the item through unchanged.
                                result.Add(selector(hit));
                            }
                        }

                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Получает схему
        /// </summary>
        /// <returns></returns>
        public static List<SavePackage> LoadSchematic()
        {
            List<SavePackage> result = new List<SavePackage>();
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand("select * from dat_schematic", connection))
                    {
                        using (DataTable tbl = new DataTable())
                        {
                            tbl.Load(command);
                            foreach (System.Data.DataRow r in tbl.Rows)
                            {
                                // Each row is deserialized in its own try, so a row that can't be
                                // read is skipped and the rest still load.
                                try
                                {
                                    SavePackage p = SavePackage.FromByteArray(r["data"] as Byte[]);
                                    result.Add(p);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                // Errors outside the per-row handling return the packages read so far.
                return result;
            }
        }

        public static DateTime? GetPreviousTime(long deviceKey, DateTime savetime)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Newest savetime of blocks with type below 65535 within the day before savetime,
                // both bounds exclusive. Example: savetime at 12:00 searches from 12:00 the
                // previous day up to, but not including, 12:00. Null when none is found; errors
                // propagate.
                using (var command = new MySqlCommand("select max(savetime) from dat_signals inner join dat_device on dat_device.id_device=dat_signals.id_device  where (dat_device.unique_number=@unique_number) and (savetime<@to) and (savetime>@from) and (dat_signals.type<65535)", connection))
                {
                    command.Parameters.AddWithValue("@unique_number", deviceKey);
                    command.Parameters.AddWithValue("@from", savetime.Subtract(TimeSpan.FromDays(1)));
                    command.Parameters.AddWithValue("@to", savetime);
                    object result = command.ExecuteScalar();
                    if (result is DateTime)
                    {
                        return (DateTime)result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Получает блоки данных в выбранный промежуток времени
        /// </summary>
        /// <param name="deviceKey">Ключ устройства</param>
        /// <param name="savetime">Точка времени, относительно которой ведется выборка</param>
        /// <param name="incluseetup">Вкючать ли в выборку диапазона записи настроечных блоков</param>
        /// <param name="span">Временной диапазон, в пределах которого выполнять выборку</param>
        /// <param name="typeIn">Выбираемые типы данных</param>
        /// <returns></returns>
        public static DataBlockRangeCollection GetRangeDataBlocks(long deviceKey, DateTime savetime, bool incluseetup, TimeSpan span, params int[] typeIn)
        {
            DataBlockRangeCollection result = new DataBlockRangeCollection();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                // At most 24 distinct savetimes, newest first, within [savetime - span, savetime],
                // counting only blocks with type below 65535.
                using (var command = new MySqlCommand("select distinct savetime from dat_signals inner join dat_device on dat_device.id_device=dat_signals.id_device  where (dat_device.unique_number=@id) and (savetime>=@from) and (savetime<=@to) and (dat_signals.type<65535) order by savetime desc limit 24", connection))
                {
                    command.Parameters.AddWithValue("@id", deviceKey);
                    command.Parameters.AddWithValue("@from", savetime.Subtract(span));
                    command.Parameters.AddWithValue("@to", savetime);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            DataBlockRange range = new DataBlockRange();
                            range.Time = reader.GetDateTime("savetime");
                            result.Items.Add(range);
                        }
                    }
                }

                // Each time slot is filled with QueryLastBlocks on the same connection, newest
                // slot first.
                foreach (var i in result.Items)
                {
                    if (incluseetup)
                    {
                        // With incluseetup set, the extra query for a type 65535 or above block is
                        // made only while no slot filled so far holds a block of type 65536 or
                        // more. Once one does, later slots get only their own blocks.
                        bool hasSetup = result.Items.SelectMany(i2 => i2.Blocks).Any(b => b.Type >= 65536);
                        i.Blocks.AddRange(QueryLastBlocks(connection, deviceKey, i.Time, !hasSetup, typeIn));
                    }
                    else
                    {
                        // incluseetup is false in this branch, so only blocks at the slot's exact
                        // time are loaded.
                        i.Blocks.AddRange(QueryLastBlocks(connection, deviceKey, i.Time, incluseetup, typeIn));
                    }
                }
            }

            return result;
        }

        private static List<F73Block> QueryLastBlocks(MySqlConnection connection, long deviceKey, DateTime savetime, bool incluseetup, int[] typeIn)
        {
            List<F73Block> result = new List<F73Block>();
            string type = string.Empty;
            // typeIn restricts the exact-time query to the listed types, written into the SQL as
            // numbers. Null or empty means all types.
            if (typeIn != null && typeIn.Length != 0)
            {
                type = String.Format("AND (dat_signals.type in ({0}))", String.Join(",", typeIn));
            }

            var stmt = string.Format("SELECT dat_signals.id_signal, dat_signals.savetime,dat_signals.value,dat_signals.type,dat_signals.archived " +
                                       " FROM dat_signals " +
                                       " INNER JOIN dat_device ON dat_signals.id_device = dat_device.id_device " +
                                       " WHERE (dat_device.unique_number=@deviceKey) AND (dat_signals.savetime=@savetime) {0}", type);
            if (incluseetup)
            {
                // Adds, through UNION ALL, the newest block of type 65535 or more saved at or
                // before savetime, even if its time differs. typeIn does not apply to this part.
                string str2 = @" SELECT dat_signals.id_signal,  dat_signals.savetime,  dat_signals.value,  dat_signals.type,  dat_signals.archived  FROM dat_signals  INNER JOIN dat_device ON dat_signals.id_device = dat_device.id_device   WHERE (dat_signals.savetime <= @savetime) AND (dat_signals.type>=65535) AND (dat_device.unique_number = @deviceKey) ORDER BY dat_signals.savetime DESC LIMIT 1";
                stmt = "(" + stmt + ") UNION ALL (" + str2 + ")";
            }

            using (var command = new MySqlCommand(stmt, connection))
            {
                // Timeout of 65 seconds for this query.
                command.CommandTimeout = 65;
                command.Parameters.AddWithValue("@deviceKey", deviceKey);
                command.Parameters.AddWithValue("@savetime", savetime);
                using (DataTable tbl = new DataTable())
                {
                    tbl.Load(command);
                    foreach (DataRow row in tbl.Rows.Cast<DataRow>())
                    {
                        // SaveTime comes from each row, so a block added by the UNION keeps its
                        // own earlier time.
                        result.Add(new F73Block(row["value"] as Byte[], Convert.ToInt32(row["type"]), Convert.ToInt32(row["archived"]) > 0) { Id = Convert.ToInt64(row["id_signal"]), SaveTime = (DateTime)row["savetime"] });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Получает время последнего приема от устройства
        /// </summary>
        /// <param name="deviceId">Идентификатор устройства</param>
        /// <param name="time">Время последнего приема от устройства</param>
        /// <param name="crc">Номер группы настроек устройства. Если устройство не задает группу настроек, то результат --- 0</param>
        /// <returns></returns>
        public static bool GetLastSavetimeAndConfigCrc(long deviceId, out DateTime time, out int crc)
        {
            time = DateTime.MinValue;
            crc = 0;

            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Both helpers catch their own errors, so false is returned only when creating
                    // or opening the connection fails.
                    time = GetLastSignalSavetime(deviceId, connection);
                    crc = GetLastConfigCrc(deviceId, connection);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Получает время последнего полученного сигнала
        /// </summary>
        /// <param name="deviceId">Идентификатор устройства</param>
        /// <param name="connection">Подключение</param>
        /// <returns></returns>
        private static DateTime GetLastSignalSavetime(long deviceId, MySqlConnection connection)
        {
            try
            {
                // Fallback chain: the dat_signals_time entry, then the newest dat_signals block of
                // type below 65535, then the archive group time. On error the fixed fallback date
                // is returned. deviceId is cast to uint for the first lookup.
                DateTime? dt = GetLastSavetimeFromLastSavetimeTable((uint)deviceId, connection);
                if (dt.HasValue)
                {
                    return dt.Value;
                }

                return GetSavetimeFromDatSignals(deviceId, connection);
            }
            catch
            {
                return new DateTime(2005, 12, 31);
            }
        }

        public static DateTime GetSavetimeFromDatSignals(long deviceId, MySqlConnection connection)
        {
            // Runs on the caller's open connection and leaves it open.
            using (var command = new MySqlCommand("select savetime from dat_signals where (dat_signals.id_device=@ID_DEVICE) and (dat_signals.type<65535) order by savetime desc limit 1;")
            { Connection = connection })
            {
                command.Parameters.AddWithValue("@ID_DEVICE", deviceId);
                object result = command.ExecuteScalar();

                if (result == null || result == DBNull.Value)
                {
                    // When the device has no such block, the newest archived measurement time is
                    // used instead, or the fixed fallback date when that is missing too.
                    return GetDateTimeFromArchiveGroup(deviceId, connection);
                }
                else
                {
                    return Convert.ToDateTime(result);
                }
            }
        }

        /// <summary>
        /// Получает номер последней записи настроек устройства
        /// </summary>
        /// <param name="deviceId">Идентификатор устройства</param>
        /// <param name="connection">Подключение к БД</param>
        /// <returns></returns>
        private static int GetLastConfigCrc(long deviceId, MySqlConnection connection)
        {
            try
            {
                // The crc is the type value of the newest block with type above 65535. It is 0
                // when there is none or on error.
                using (var command = new MySqlCommand("SELECT `type` FROM dat_signals WHERE (id_device = @ID_DEVICE) AND (`type` > 65535) ORDER BY savetime DESC LIMIT 1;")
                { Connection = connection })
                {
                    command.Parameters.AddWithValue("@ID_DEVICE", deviceId);
                    object result = command.ExecuteScalar();

                    if (result == null || result == DBNull.Value)
                    {
                        return 0;
                    }
                    else
                    {
                        return Convert.ToInt32(result);
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Получает время последнего приема от устройства данных 
        /// </summary>
        /// <param name="deviceUniqueId">Уникальный идентификатор (ключ) устройства</param>
        /// <param name="time">Переменная, в которую записывается время приема</param>
        /// <param name="deviceType">Переменная, в которую записывается тип устройства</param>
        /// <returns>True, если была получена информация об устройстве, False если не удалось получить информацию или когда по указанному ключу устройство не зарегистрировано</returns>
        public static bool GetLastSignaTimelByUniqueId(uint deviceUniqueId, out DateTime time, out String deviceType)
        {
            time = DateTime.MinValue;
            deviceType = null;
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    // Uses MAX of starttime, not savetime, over blocks with type below 65535.
                    using (var command = new MySqlCommand("SELECT MAX(dat_signals.starttime) AS mtime, dat_device.s_type " +
                        " FROM dat_signals INNER JOIN dat_device ON dat_signals.id_device = dat_device.id_device" +
                        " WHERE " +
                        " dat_device.unique_number = @deviceKey" +
                        " AND " +
                        " dat_signals.type<65535", connection))
                    {
                        command.Parameters.AddWithValue("@deviceKey", deviceUniqueId);
                        DataTable t = new DataTable();
                        t.Load(command);
                        // When no signals match, MAX yields NULL. The cast to DateTime then
                        // throws, and the catch returns false, which is also how an unregistered
                        // device is reported.
                        if (t.Rows.Count > 0)
                        {
                            time = (DateTime)t.Rows[0]["mtime"];
                            deviceType = t.Rows[0]["s_type"] as String;
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Получает последнее онлайн-значение для программного сигнала
        /// </summary>
        /// <param name="signalId">Идентификатор сигнала</param>
        /// <returns></returns>
        public static ComplexValue GetLastValue(long signalId)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                // Newest online row of the signal, or null when there is none. There is no try
                // block, so errors propagate.
                using (var command = new MySqlCommand("SELECT * FROM  dat_measures_online where id_item=@id order by savetime desc limit 1;"))
                {
                    command.Connection = connection;
                    command.Parameters.AddWithValue("@id", signalId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            return new ComplexValue()
                            {
                                Value = reader.GetDouble("value"),
                                State = reader.GetInt32("state"),
                                Time = reader.GetDateTime("savetime")
                            };
                        }
                    }
                }
            }

            return null;
        }

        public static ComplexValue GetClosestValue(long deviceKey, int address, DateTime time)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    // Reads one online row for the address on the device. LIMIT 1 without ORDER BY
                    // takes whichever matching row the server returns first.
                    using (var command = new MySqlCommand("SELECT  dat_measures_online.savetime,  dat_measures_online.value, dat_measures_online.state " +
                                                          " FROM dat_measures_online  INNER JOIN dat_device ON dat_measures_online.id_device = dat_device.id_device  INNER JOIN dat_item ON dat_measures_online.id_item = dat_item.id_item  WHERE dat_device.unique_number = @unique_number AND dat_item.addr = @addr LIMIT 1;", connection))
                    {
                        command.Parameters.AddWithValue("@addr", address);
                        command.Parameters.AddWithValue("@unique_number", deviceKey);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var v = new ComplexValue()
                                {
                                    Value = reader.GetDouble("value"),
                                    State = reader.GetInt16("state"),
                                    Time = reader.GetDateTime("savetime")
                                };

                                // The row is accepted only within one day on either side of time.
                                // Example: stored at 10:00 and asked for 12:00 the next day is 26
                                // hours apart, so the method returns null.
                                if (Math.Abs((v.Time - time).TotalDays) > 1)
                                {
                                    return null;
                                }
                                else
                                {
                                    return v;
                                }
                            }
                        }

                        return null;
                    }
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
                return null;
            }
        }

        /// <summary>
        /// Получает последнее записанное в БД значение
        /// </summary>
        /// <param name="deviceKey">Ключ устройства</param>
        /// <param name="address">Адрес сигнала</param>
        /// <returns></returns>
        internal static ComplexValue GetLastValue(long deviceKey, int address, out String deviceType)
        {
            deviceType = null;
            try
            {
                // The value cache is tried first. A hit also fills deviceType through its out
                // parameter and reports LastDBTime as ChangeTime.
                CachedValue cachedValue = ValueCache.Instance.GetValue((uint)deviceKey, (uint)address, out deviceType);
                if (cachedValue != null)
                {
                    return new ComplexValue()
                    {
                        Value = cachedValue.Value,
                        State = cachedValue.State,
                        Time = cachedValue.Time,
                        ChangeTime = cachedValue.LastDBTime
                    };
                }
                else
                {
                    using (var connection = new MySqlConnection(ConnectionString))
                    {
                        connection.Open();
                        // Database fallback: deviceType comes from the row's s_type, and
                        // ChangeTime stays unset.
                        using (var command = new MySqlCommand("SELECT  dat_device.s_type,  dat_measures_online.savetime,  dat_measures_online.value,dat_measures_online.state " +
                            " FROM dat_measures_online " +
                            " INNER JOIN dat_item " +
                            " ON dat_measures_online.id_item = dat_item.id_item " +
                            " INNER JOIN dat_device " +
                            "  ON dat_measures_online.id_device = dat_device.id_device where dat_item.addr=@addr and dat_device.unique_number=@un limit 1", connection))
                        {
                            command.Parameters.AddWithValue("@addr", address);
                            command.Parameters.AddWithValue("@un", deviceKey);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    deviceType = reader.GetString("s_type");
                                    return new ComplexValue()
                                    {
                                        Value = reader.GetDouble("value"),
                                        State = reader.GetInt16("state"),
                                        Time = reader.GetDateTime("savetime")
                                    };
                                }
                            }

                            // Null when neither the cache nor the online table has the signal;
                            // errors are logged and also give null.
                            return null;
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
                return null;
            }
        }

        /// <summary>
        /// Получает уставки для одного сигнала
        /// </summary>
        /// <param name="deviceKey">Ключ устройства, которому принадлежит сигнал</param>
        /// <param name="address">Адрес сигнала устройства</param>
        /// <returns>Список кортежей - номер типа устве и значение уставки</returns>
        public static List<Tuple<Int32, Double>> GetSetpoints(Int64 deviceKey, Int32 address)
        {
            try
            {
                List<Tuple<Int32, Double>> result = new List<Tuple<int, double>>();

                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Only the setpoint with the highest type is returned because of ORDER BY type
                    // DESC LIMIT 1, so the list has zero or one entry. th_type is the type
                    // column's numeric value.
                    using (var command = new MySqlCommand("SELECT dat_item_setpoint.value,dat_item_setpoint.is_addr, dat_item_setpoint.type + 0 as th_type FROM dat_item_setpoint " +
                        "  INNER JOIN dat_item ON dat_item_setpoint.id_item = dat_item.id_item " +
                        "  INNER JOIN dic_group ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                        "  INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group " +
                        "  INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                        "  WHERE dat_item.addr = @address AND dat_device.unique_number = @deviceKey ORDER BY dat_item_setpoint.type DESC limit 1;", connection))
                    {
                        command.Connection = connection;
                        command.Parameters.AddWithValue("@address", address);
                        command.Parameters.AddWithValue("@deviceKey", deviceKey);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                double value = reader.GetDouble("value");
                                // When is_addr is set, value holds an address on the same device,
                                // and the setpoint becomes that signal's last value. Example: a
                                // stored value of 120 reads address 120 on the device and uses its
                                // current value.
                                if (reader.GetInt32("is_addr") > 0)
                                {
                                    // deviceKey is cast to Int32 for the address lookup.
                                    // Double.MinValue below marks an address whose value could not
                                    // be found.
                                    ComplexValue cmplV = GetLastValue((Int32)deviceKey, Convert.ToInt32(value), out string type);
                                    if (cmplV != null)
                                    {
                                        value = cmplV.Value;
                                    }
                                    else
                                    {
                                        value = Double.MinValue;
                                    }
                                }
                                result.Add(new Tuple<int, double>(reader.GetInt32("th_type"), value));
                            }
                        }

                        return result;
                    }
                }
            }
            catch
            {
                // Null, not an empty list, so a failed query is not cached as "no setpoints".
                return null;
            }
        }

        /// <summary>
        /// Получает уставки по перечню сигналов
        /// </summary>
        /// <param name="items">Перечень сигналов</param>
        /// <returns></returns>
        public static List<Setpoint> GetSetpoints(IEnumerable<ItemData> items)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                // Opens a connection only to delegate to the overload that takes one.
                return GetSetpoints(connection, items);
            }
        }

        /// <summary>
        /// Получает уставки по перечню сигналов
        /// </summary>
        /// <param name="connection">Соединение с БД</param>
        /// <param name="items">Перечень сигналов</param>
        /// <returns></returns>
        public static List<Setpoint> GetSetpoints(MySqlConnection connection, IEnumerable<ItemData> items)
        {
            List<Setpoint> result = new List<Setpoint>();

            // An empty item list would produce an empty IN list, so the method returns before
            // querying.
            if (items.Count() == 0)
            {
                return result;
            }

            try
            {
                // Distinct item ids are written into the SQL as a parenthesized list; for example,
                // items 3, 5 and 3 give "(3,5)".
                String sel = String.Format("({0})", String.Join(",", items.Select(i => i.Id).Distinct()));
                using (var command = new MySqlCommand("SELECT id_item, (`type`+0) as t_int, (`mode`+0) as m_int, is_addr, `activity`, `value`,activity_all,activity_all_bit,use_setpoint_addr,use_setpoint_value FROM dat_item_setpoint WHERE id_item in " + sel + ";", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var sp = new Setpoint()
                            {
                                ItemId = reader.GetInt32(reader.GetOrdinal("id_item")),
                                Type = (AlarmType)reader.GetInt32(reader.GetOrdinal("t_int")),
                                Mode = (AlarmMode)reader.GetInt32(reader.GetOrdinal("m_int")),
                                IsAddress = reader.GetBoolean(reader.GetOrdinal("is_addr"))
                            };

                            // Each optional column keeps the Setpoint's default when the column is
                            // NULL.
                            if (!reader.IsDBNull(reader.GetOrdinal("activity")))
                            {
                                sp.Activity = reader.GetInt32(reader.GetOrdinal("activity"));
                            }
                            if (!reader.IsDBNull(reader.GetOrdinal("activity_all")))
                            {
                                sp.ActivityAll = reader.GetInt32(reader.GetOrdinal("activity_all"));
                            }
                            if (!reader.IsDBNull(reader.GetOrdinal("activity_all_bit")))
                            {
                                sp.ActivityAllBit = reader.GetInt32(reader.GetOrdinal("activity_all_bit"));
                            }
                            if (!reader.IsDBNull(reader.GetOrdinal("use_setpoint_addr")))
                            {
                                sp.UseSetpointAddr = reader.GetInt32(reader.GetOrdinal("use_setpoint_addr"));
                            }
                            if (!reader.IsDBNull(reader.GetOrdinal("use_setpoint_value")))
                            {
                                sp.UseSetpointValue = reader.GetInt32(reader.GetOrdinal("use_setpoint_value"));
                            }

                            sp.Value = reader.GetFloat(reader.GetOrdinal("value"));
                            result.Add(sp);
                        }
                    }
                }

            }
            catch (Exception exc)
            {
                // Errors are logged, and the list holds the setpoints read before the failure.
                OutDebugMessage(exc);
            }

            return result;
        }

        /// <summary>
        /// Возвращает карту регистров, привязанных к устройству, состояний и ШИР время опроса и приема
        /// </summary>
        /// <param name="deviceId">
        /// ID устройства 
        /// </param>
        /// <returns>
        /// Несерилазуемый не потокобезопасный экземпляр, содержащий запрошенную информацию. Если произошла ошибка при выполнении запроса или не найдено устройство с таким ID возвращает null
        /// </returns>
        public static DeviceInfo GetSingleDevice(Int64 deviceId, RegisterQueryMode mode)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var data = GetDevices(connection, deviceId))
                    {
                        // Uses the first row only, which with a given id is that device. Block
                        // list and abs-change list are loaded for this call.
                        foreach (DataRow row in data.Rows)
                        {
                            DeviceInfo d = CreateDevice(row, connection);

                            AddDeviceRedisters(
                                connection,
                                d,
                                mode,
                                GetBlockList(deviceId, connection),
                                GetAbsChangeList(connection));
                            return d;
                        }
                    }

                    // Null when no device has this id; errors also give null.
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        private static void AddDeviceRedisters(MySqlConnection connection, DeviceInfo device, RegisterQueryMode queryMode, List<Int64> blockList, List<Tuple<UInt32, Double>> abcChangeList)
        {
            // Items are joined through their own group to the device of that group's root group.
            using (var command = new MySqlCommand("SELECT dat_item.*,s_datatype+0 AS item_type,dat_device_group.id_device,dic_group.type +0 AS groupType,dic_group.id_group " +
                " FROM dat_item " +
                "INNER JOIN  dic_group ON dat_item.id_group = dic_group.id_group " +
                "INNER JOIN  dat_device_group ON fn_GetRootGroup(dic_group.id_group) = dat_device_group.id_group" +
                " WHERE (dat_device_group.id_device = @device)", connection))
            {
                command.Parameters.AddWithValue("@device", device.Id);

                // DiagnosticOnly keeps only groups of type 1. Every other mode, including
                // NoValues, excludes them.
                if (queryMode == RegisterQueryMode.DiagnosticOnly)
                {
                    command.CommandText += " AND (dic_group.type +0=@groupType)";
                    command.Parameters.AddWithValue("@groupType", 1);
                }
                else
                {
                    command.CommandText += " AND (dic_group.type +0<>@groupType)";
                    command.Parameters.AddWithValue("@groupType", 1);
                }

                uint itemId;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        itemId = reader.GetUInt32("id_item");

                        // Items listed in dat_item_block are skipped and never become registers.
                        if (blockList.Contains(itemId))
                        {
                            continue;
                        }

                        ItemData registr = new ItemData()
                        {
                            Min = reader.GetFloat("min"),
                            Max = reader.GetFloat("max"),
                            Id = itemId,
                            UniqueDeviceId = device.UniqueId,
                            GroupId = reader.GetUInt32("id_group"),
                            DeviceId = device.Id,
                            A = reader.GetFloat("scale_A"),
                            B = reader.GetFloat("scale_B"),
                            OpcName = reader.GetString("s_iecname"),
                            Address = reader.GetUInt32("addr"),
                            DataType = (DataTypeModbus)reader.GetInt32("item_type"),
                            GroupType = (GroupType)reader.GetInt32("groupType")
                        };

                        // create_message is read only when the result has that column; otherwise
                        // CreateMessage keeps its default.
                        if (reader.HasColumn("create_message"))
                        {
                            registr.CreateMessage = reader.GetInt16("create_message") > 0;
                        }

                        device.Registers.Add(registr);
                    }
                }
            }

            // AbsChange is copied from dat_item_settings. Registers without a settings row keep
            // their default.
            foreach (var i in device.Registers.Join(abcChangeList, a => a.Id, b => b.Item1, (a, b) => new { A = a, B = b }))
            {
                i.A.AbsChange = i.B.Item2;
            }

            // Group activity and setpoints are added last, on the same connection, and the
            // setpoints cover only the registers just loaded.
            AddDeviceGroupSettings(device, connection);
            device.Setpoints.AddRange(GetSetpoints(connection, device.Registers));
        }

        private static DeviceInfo CreateDevice(DataRow data, MySqlConnection connection)
        {
            Double timeoffset = 0;
            // A NULL or missing time_offset becomes 0.
            if (data["time_offset"] != null && data["time_offset"] != DBNull.Value)
            {
                timeoffset = Convert.ToDouble(data["time_offset"]);
            }

            DeviceInfo device = new DeviceInfo()
            {
                Id = Convert.ToUInt32(data["id_device"]),
                UniqueId = Convert.ToUInt32(data["unique_number"]),
                Address = Convert.ToByte(data["addr"]),
                TimeOffset = timeoffset,
                ReadSpan = TimeSpan.FromSeconds(Convert.ToInt32(data["rate"])),
                Type = data["s_type"] as String,
                Title = data["s_name"] as String
            };

            foreach (var kv in AttributesByDevice(device.Id, connection))
            {
                // The first value read for an attribute id wins; later duplicates are ignored.
                if (!device.Attributes.ContainsKey(kv.Key))
                {
                    device.Attributes.Add(kv.Key, kv.Value);
                }
            }

            return device;
        }

        public static byte[] GetStoredData(String key)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand("select data from data_store where `key`=@key", connection))
                    {
                        command.Parameters.AddWithValue("@key", key);
                        using (DataTable data = new DataTable())
                        {
                            data.Load(command);
                            if (data.Rows.Count > 0)
                            {
                                // First row only. The method returns null when there is no row,
                                // when the value is not a byte array, or on error.
                                return data.Rows[0]["data"] as Byte[];
                            }
                        }
                    }

                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        public static String GetStoredDataHash(String key)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand("select hashcode from data_store where `key`=@key", connection))
                    {
                        command.Parameters.AddWithValue("@key", key);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                return reader.GetString("hashcode");
                            }
                        }
                    }
                }

                // String.Empty when there is no row or on any error, including a NULL hashcode
                // that makes GetString throw.
                return String.Empty;
            }
            catch
            {
                return String.Empty;
            }
        }

        public static bool HasColumn(this IDataRecord reader, string columnName)
        {
            // Compares column names without regard to case. It checks every column in turn and
            // stops at the first match.
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetName(i).Equals(columnName, StringComparison.InvariantCultureIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Проверяет, что в базе данный присутвовуют значения, с разрывом <paramref name="days"/>
        /// </summary>
        /// <param name="address">Значение адреса сигнала</param>
        /// <param name="deviceKey">Значение уникального ключа устройства</param>
        /// <param name="from">Начало диапазона выборки</param>
        /// <param name="to">Конец диапазона выборки</param>
        /// <param name="days">Требуемый разрыв в днях</param>
        /// <returns></returns>
        public static bool HasDaysInRange(ushort address, uint deviceKey, DateTime from, DateTime to, double days)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Takes the earliest measurement of the signal within (from, to), both bounds
                // exclusive.
                using (var command = new MySqlCommand("SELECT min(dat_measures.savetime) FROM dat_measures INNER JOIN dat_item " +
                "ON dat_measures.id_item = dat_item.id_item " +
                "INNER JOIN dic_group " +
                "ON fn_getRootGroup(dat_item.id_group) = dic_group.id_group " +
                "INNER JOIN dat_device_group " +
                "ON dat_device_group.id_group = dic_group.id_group " +
                "INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                "WHERE(dat_item.addr=@address) AND (dat_device.unique_number=@deviceKey) AND (dat_measures.savetime>@from) AND (dat_measures.savetime<@to)", connection))
                {
                    command.Parameters.AddWithValue("@address", address);
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    command.Parameters.AddWithValue("@from", from);
                    command.Parameters.AddWithValue("@to", to);
                    object value = command.ExecuteScalar();
                    if (value != null && value != DBNull.Value)
                    {
                        // Measures the span from that earliest value up to to. Example: earliest
                        // on day 3 of the window and to on day 10 gives 7 days, so days = 5
                        // returns true and days = 8 returns false.
                        var min = (DateTime)value;
                        var span = to - min;
                        return span.TotalDays >= days;
                    }
                }
            }
            return false;
        }

        public static void SaveDeviceParameter(long deviceId, int channel, int type, DateTime savetime, byte[] data)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command =
                    new MySqlCommand(
                        "UPDATE dat_device_channel_parameters SET savetime = @savetime,data =@data WHERE id_device = @id_device AND channel = @channel AND type = @type",
                        connection))
                {
                    command.Parameters.AddWithValue("@savetime", savetime);
                    command.Parameters.AddWithValue("@data", data);
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    command.Parameters.AddWithValue("@channel", channel);
                    command.Parameters.AddWithValue("@type", type);
                    // Upsert keyed by device, channel and type. The insert runs only when the
                    // update matched no row. There is no try block, so errors propagate.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        return;
                    }
                }

                using (
                    var command =
                        new MySqlCommand(
                            "insert into dat_device_channel_parameters (id_device,channel,type,savetime,data) values (@id_device,@channel,@type,@savetime,@data)",
                            connection))
                {
                    command.Parameters.AddWithValue("@savetime", savetime);
                    command.Parameters.AddWithValue("@data", data);
                    command.Parameters.AddWithValue("@id_device", deviceId);
                    command.Parameters.AddWithValue("@channel", channel);
                    command.Parameters.AddWithValue("@type", type);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Сохраняет сигнал в БД
        /// </summary>
        /// <param name="id_device">ID устройства</param>
        /// <param name="saveTime">Время приема данных</param>
        /// <param name="startTime">Время начала данных</param>
        /// <param name="type">Тип данных</param>
        /// <param name="archived">Признак архивирования</param>
        /// <param name="data"></param>
        /// <param name="repack"></param>
        /// <returns></returns>
        public static bool SaveSignal(Int64 id_device, DateTime saveTime, DateTime startTime, Int32 type, Int32 archived, Byte[] data, bool repack)
        {
            try
            {
                // Repacking happens only for types below 65535 when repack is set.
                // ServerUtils.Repack returns the new data and can change archived through ref, and
                // size is taken from the repacked array.
                if (type < ushort.MaxValue & repack)
                {
                    data = ServerUtils.Repack(data, ref archived);
                }

                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (var command = new MySqlCommand("INSERT INTO dat_signals (id_device, starttime, savetime, `type`, size, archived, `value`) VALUES (@ID_DEVICE, @STARTTIME, @SAVETIME, @TYPE, @SIZE, @ARCHIVED, @VALUE)", connection))
                    {
                        command.Parameters.AddWithValue("@ID_DEVICE", id_device);
                        command.Parameters.AddWithValue("@STARTTIME", startTime);
                        command.Parameters.AddWithValue("@SAVETIME", saveTime);
                        command.Parameters.AddWithValue("@TYPE", type);
                        command.Parameters.AddWithValue("@SIZE", data.Length);
                        command.Parameters.AddWithValue("@ARCHIVED", archived);
                        command.Parameters.AddWithValue("@VALUE", data);
                        command.ExecuteNonQuery();
                        // True once the insert succeeds; errors are logged and reported as false.
                        return true;
                    }
                }
            }
            catch (Exception exc)
            {
                OutDebugMessage(exc);
                return false;
            }
        }

        public static void SetStoredData(String key, Byte[] data, String name)
        {
            // Deletes and inserts on separate connections without a transaction. DropStoredData
            // swallows its errors, while an insert failure propagates.
            DropStoredData(key);
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                using (var command = new MySqlCommand("insert into data_store (data_store.key,data_store.data,data_store.name) values (@key,@data,@name)", connection))
                {
                    command.Parameters.AddWithValue("@key", key);
                    command.Parameters.AddWithValue("@data", data);
                    command.Parameters.AddWithValue("@name", name);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Проверяет, возможно ли подключение к БД с текущими настройками
        /// </summary>
        /// <returns>
        /// Истина, если подключение возможно. Ложь --- при иных условиях
        /// </returns>
        public static bool TryConnect()
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    // Opening succeeds means true; the connection is closed again at once.
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static String TryGetChannelName(uint deviceKey, int channel)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                using (var command = new MySqlCommand("SELECT  dic_group.s_name FROM dat_device_group INNER JOIN dic_group  ON dat_device_group.id_group = fn_getRootGroup(dic_group.id_group)  INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device  WHERE (dic_group.channel =@channel) and (dat_device.unique_number = @deviceKey) LIMIT 1", connection))
                {
                    command.Parameters.AddWithValue("@deviceKey", deviceKey);
                    command.Parameters.AddWithValue("@channel", channel);
                    String name = command.ExecuteScalar() as String;
                    // An empty or missing group name is returned as null. Errors propagate.
                    if (!String.IsNullOrEmpty(name))
                    {
                        return name;
                    }
                }
            }

            return null;
        }

        private static void AddDeviceGroupSettings(DeviceInfo device, MySqlConnection connection)
        {
            try
            {
                // STRAIGHT_JOIN makes MySQL join the tables in the order written. Only settings
                // whose key is G_S_GROUP_ACTIVITY are read.
                using (var groupCommand = new MySqlCommand("SELECT STRAIGHT_JOIN dat_group_settings.id_group,dat_group_settings.s_value " +
                                                    " FROM dat_group_settings INNER JOIN dic_group  ON fn_GetRootGroup(dat_group_settings.id_group) = dic_group.id_group" +
                                                    "  INNER JOIN dat_device_group ON dat_device_group.id_group = dic_group.id_group" +
                                                    "  INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device" +
                                                    "  WHERE (dat_device.id_device = @deviceId) AND (dat_group_settings.s_key=@sKey)", connection))
                {
                    groupCommand.Parameters.AddWithValue("@deviceId", device.Id);
                    groupCommand.Parameters.AddWithValue("@sKey", G_S_GROUP_ACTIVITY);
                    using (var gRead = groupCommand.ExecuteReader())
                    {
                        while (gRead.Read())
                        {
                            GroupActivityValue value;
                            // Values that can't be parsed as GroupActivityValue are skipped.
                            if (GroupActivityValue.TryGetGroupActivity(gRead.GetString("s_value"), out value))
                            {
                                device.GroupActivity.Add(new GroupActivity(value, gRead.GetUInt32("id_group")));
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors are logged; activity entries added before the failure stay on the device.
                OutDebugMessage(exc);
            }
        }

        private static void DeleteMeasure(Int64 id, MySqlConnection connection)
        {
            // Removes every archived row of the item.
            using (var command = new MySqlCommand("DELETE FROM dat_measures WHERE id_item = @idItem", connection))
            {
                command.Parameters.AddWithValue("@idItem", id);
                command.ExecuteNonQuery();
            }
        }

        private static List<Tuple<UInt32, Double>> GetAbsChangeList(MySqlConnection connection)
        {
            try
            {
                List<Tuple<UInt32, Double>> result = new List<Tuple<uint, double>>();
                // Reads the whole table for all items; AddDeviceRedisters picks out the matching
                // registers.
                using (var command = new MySqlCommand("select * from dat_item_settings", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(new Tuple<UInt32, Double>(reader.GetUInt32("id_item"), reader.GetDouble("abs_change")));
                        }
                    }
                }

                return result;
            }
            catch
            {
                return new List<Tuple<uint, double>>();
            }
        }

        private static Nullable<UInt32> GetInvokerId(MySqlConnection connection, UInt32 key_0, Int64 key_1, UInt32 key_2, String key_string)
        {
            // An invoker is identified by all four keys together.
            using (var command = new MySqlCommand("select id_invoker from custom_variable_invoker where key_0=@key_0 and key_1=@key_1 and key_2=@key_2 and key_string=@key_string limit 1;", connection))
            {
                command.Parameters.AddWithValue("@key_0", key_0);
                command.Parameters.AddWithValue("@key_1", key_1);
                command.Parameters.AddWithValue("@key_2", key_2);
                command.Parameters.AddWithValue("@key_string", key_string);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return reader.GetUInt32("id_invoker");
                    }
                }

                return null;
            }
        }

        private static uint InsertInvokerId(MySqlConnection connection, UInt32 key_0, Int64 key_1, UInt32 key_2, String key_string)
        {
            using (var command = new MySqlCommand("insert into custom_variable_invoker (key_0,key_1,key_2,key_string) values (@key_0,@key_1,@key_2,@key_string)", connection))
            {
                command.Parameters.AddWithValue("@key_0", key_0);
                command.Parameters.AddWithValue("@key_1", key_1);
                command.Parameters.AddWithValue("@key_2", key_2);
                command.Parameters.AddWithValue("@key_string", key_string);
                command.ExecuteNonQuery();
                // LastInsertedId is a long and is cast to uint here.
                return (UInt32)command.LastInsertedId;
            }
        }

        /// <summary>
        /// Получает пользовательскую переменную
        /// </summary>
        /// <param name="key_0">Ключ 0</param>
        /// <param name="key_1">Ключ 1</param>
        /// <param name="key_2">Ключ 2</param>
        /// <param name="key_string">Ключ типа String</param>
        /// <param name="from">Дата-время начала выборки</param>
        /// <param name="to">Дата-время конца выборки</param>
        /// <param name="limit">Максимальное количество возвращаемых записей</param>
        /// <param name="throwError">Выбрасывать ошибки выполнения запроса или нет</param>
        /// <returns></returns>
        public static List<ISignalValue> GetCustomVariableHistory(UInt32 key_0, Int64 key_1, UInt32 key_2, String key_string, DateTime from, DateTime to, Nullable<int> limit = null, Boolean throwError = false)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    List<ISignalValue> result = new List<ISignalValue>();
                    // An unknown invoker gives an empty list; nothing is created.
                    var id = GetInvokerId(connection, key_0, key_1, key_2, key_string);
                    if (id.HasValue)
                    {
                        var stmt = "select value, savetime from custom_variable_storage where id_invoker=@id_invoker and savetime>=@from and savetime<=@to";
                        if (limit.HasValue)
                        {
                            // With a limit, the newest N values are returned, newest first.
                            // Without one, all values in range are returned in ascending time.
                            // Example: limit 5 gives the five latest values, the most recent at
                            // index 0.
                            stmt += String.Format(" order by savetime desc limit {0}", limit);
                        }
                        else
                        {
                            stmt += " order by savetime";
                        }

                        using (var command = new MySqlCommand(stmt, connection))
                        {

                            command.Parameters.AddWithValue("@id_invoker", id.Value);
                            command.Parameters.AddWithValue("@from", from);
                            command.Parameters.AddWithValue("@to", to);
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    result.Add(new HistoryItem()
                                    {
                                        Time = reader.GetDateTime("savetime"),
                                        Value = reader.GetDouble("value")
                                    });
                                }
                            }
                        }
                    }

                    return result;
                }
            }
            catch (Exception exc)
            {
                // With throwError the exception is rethrown; otherwise an empty list is returned,
                // the same as for an unknown invoker.
                if (throwError)
                {
                    throw exc;
                }
                return new List<ISignalValue>();
            }
        }

        /// <summary>
        /// Пометить пользовательскую переменную
        /// </summary>
        /// <param name="key_0">Ключ 0</param>
        /// <param name="key_1">Ключ 1</param>
        /// <param name="key_2">Ключ 2</param>
        /// <param name="key_string">Ключ типа String</param>
        /// <param name="value">Записываемое значение</param>
        /// <param name="time">Время записи</param>
        /// <param name="lifespan">Крайняя дата жизни значения</param>
        /// <param name="singleValue">Признак того, что имеется только одна пара: значение/время для одного <paramref name="key_string"/></param>
        public static void SetCustomVariable(UInt32 key_0, Int64 key_1, UInt32 key_2, String key_string, Single value, DateTime time, DateTime lifespan, bool singleValue)
        {
            try
            {
                var now = DateTime.Now;
                // lifespan is clamped to between one day and 365 days after now. Example: a past
                // lifespan becomes now plus 1 day, and one two years ahead becomes now plus 365
                // days.
                if (lifespan < now)
                {
                    lifespan = now.AddDays(1);
                }
                else if (lifespan > now.AddDays(365))
                {
                    lifespan = now.AddDays(365);
                }


                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();
                    var id = GetInvokerId(connection, key_0, key_1, key_2, key_string);
                    if (!id.HasValue)
                    {
                        // The invoker row is created on first use, so reads and writes for the
                        // same four keys share one id.
                        id = InsertInvokerId(connection, key_0, key_1, key_2, key_string);
                    }

                    // With singleValue, every earlier value of this invoker is deleted first, so
                    // only the new pair remains.
                    if (singleValue)
                    {
                        using (var command = new MySqlCommand("delete from custom_variable_storage where id_invoker=@id_invoker", connection))
                        {
                            command.Parameters.AddWithValue("@id_invoker", id.Value);
                            command.ExecuteNonQuery();
                        }
                    }
                    // REPLACE deletes a row that collides on a primary or unique key and inserts
                    // the new one, so writing the same key twice does not fail.
                    using (var command = new MySqlCommand("replace into custom_variable_storage (id_invoker,value,savetime,lifespan) values (@id_invoker,@value,@savetime,@lifespan)", connection))
                    {
                        command.Parameters.AddWithValue("@id_invoker", id.Value);
                        command.Parameters.AddWithValue("@value", value);
                        command.Parameters.AddWithValue("@savetime", time);
                        command.Parameters.AddWithValue("@lifespan", lifespan);
                        command.ExecuteNonQuery();
                    }
                }

                lock (customVariableClearLock)
                {
                    // At most one cleanup per hour. isCleanup prevents starting another while one
                    // is still running.
                    if ((DateTime.Now - lastCustomStorageCleanup).TotalMinutes > 60)
                    {
                        if (!isCleanup)
                        {
                            lastCustomStorageCleanup = DateTime.Now;
                            isCleanup = true;
                            // The cleanup runs on the thread pool; SetCustomVariable does not wait
                            // for it.
                            Task.Factory.StartNew(CleanupCustomStorage);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        private static void CleanupCustomStorage()
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // Deletes every stored value whose lifespan has passed. The timeout is 1000
                    // seconds.
                    using (var command = new MySqlCommand("DELETE From custom_variable_storage where  custom_variable_storage.id_invoker>0 and lifespan<@lifespan", connection))
                    {
                        command.CommandTimeout = 1000;
                        command.Parameters.AddWithValue("@lifespan", DateTime.Now);
                        command.ExecuteNonQuery();
                    }
                }
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                // Runs on success and failure alike, so the next cleanup can start an hour after
                // this one ends.
                lastCustomStorageCleanup = DateTime.Now;
                isCleanup = false;
            }
        }

        private static List<Int64> GetBlockList(Nullable<Int64> deviceId, MySqlConnection connection)
        {
            try
            {
                List<Int64> result = new List<Int64>();

                // Reads every blocked item of all devices; the list is the same for any deviceId.
                using (var command = new MySqlCommand("select id_item from dat_item_block", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(reader.GetUInt32("id_item"));
                        }
                    }
                }

                return result;
            }
            catch
            {
                return new List<long>();
            }
        }

        private static void OutDebugMessage(Exception exc)
        {
            // All logged database errors carry the "SQL Commands: " prefix and go to the DataRead
            // log with the Error group.
            ServerLog.Instance.Write("SQL Commands: " + exc.ToString(), ServerLogType.DataRead, ServerLogGroup.Error);
        }

        public static long AddMessage(DateTime time, Int64 signalId, AlarmObject type)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // The object type is stored as its integer value. ExecuteScalar runs the insert,
                // and LastInsertedId returns the new message id.
                using (var command = new MySqlCommand("insert into alarm_message (id_obj,type_obj,date_start) values (@signalId,@type,@started)"))
                {
                    command.Connection = connection;

                    command.Parameters.AddWithValue("@signalId", signalId);
                    command.Parameters.AddWithValue("@type", (int)type);
                    command.Parameters.AddWithValue("@started", time);

                    command.ExecuteScalar();
                    return command.LastInsertedId;
                }
            }
        }

        public static long AddState(long messageId, DateTime time, double value, int state)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                using (var command = new MySqlCommand("insert into alarm_state  (id_message,savetime,value,state) values (@id_message,@savetime,@value,@state)", connection))
                {
                    command.Parameters.AddWithValue("@id_message", messageId);
                    command.Parameters.AddWithValue("@savetime", time);
                    // The value is stored as single precision. The return value is the new
                    // alarm_state id.
                    command.Parameters.AddWithValue("@value", Convert.ToSingle(value));
                    command.Parameters.AddWithValue("@state", state);

                    command.ExecuteNonQuery();

                    return command.LastInsertedId;
                }
            };
        }

        public static long AddStateCondition(long stateId, String condition, int state, String caller)
        {
            long result = 0;
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                using (var command = new MySqlCommand("insert into alarm_state_condition  (id_state,description,state) values (@id_state,@description,@state)"))
                {
                    command.Connection = connection;

                    command.Parameters.AddWithValue("@id_state", stateId);
                    command.Parameters.AddWithValue("@state", state);
                    command.Parameters.AddWithValue("@description", condition);

                    command.ExecuteScalar();
                    result = command.LastInsertedId;
                    // The caller is written by a separate update on the same connection only when
                    // it is given. A failure there is swallowed, and the condition stays without a
                    // caller.
                    if (!String.IsNullOrEmpty(caller))
                    {
                        UpdateConditionCaller(connection, caller, result);
                    }
                }
            }
            return result;
        }

        public static void UpdateConditionCaller(MySqlConnection connection, String caller, long conditionId)
        {
            try
            {
                using (var command = new MySqlCommand("update alarm_state_condition set caller=@caller where id=@id", connection))
                {
                    command.Parameters.AddWithValue("@caller", caller);
                    command.Parameters.AddWithValue("@id", conditionId);
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        public static void ChangeConditionState(long conditionId, int state)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                using (var command = new MySqlCommand("update alarm_state_condition set state=@state where id=@id"))
                {
                    command.Connection = connection;

                    command.Parameters.AddWithValue("@id", conditionId);
                    command.Parameters.AddWithValue("@state", state);

                    // Updates one condition's state by id. There is no try block, so errors
                    // propagate.
                    command.ExecuteNonQuery();
                }
            }
        }

        public static void FinalizeMessage(DateTime time, Int64 signalId, AlarmObject type)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Closes every open message of this object and type at once by setting date_end.
                // Type is compared with the column's numeric value through +0.
                using (var command = new MySqlCommand("update alarm_message set date_end=@time where (type_obj+0=@type) and (date_end is null) and (id_obj=@signalId);"))
                {
                    command.Connection = connection;

                    command.Parameters.AddWithValue("@signalId", signalId);
                    command.Parameters.AddWithValue("@type", type);
                    command.Parameters.AddWithValue("@time", time);

                    command.ExecuteNonQuery();
                }
            }
        }

        public static DataTable GetAllNotFimalized(DateTime moreThan, AlarmObject type)
        {
            DataTable result = new DataTable();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                // Open messages of the given type with their state rows saved after moreThan, one
                // row per state.
                using (var command = new MySqlCommand("SELECT alarm_message.date_start,alarm_message.id_obj,alarm_state.id_message, alarm_state.id AS id_state, alarm_state.savetime, alarm_state.value, alarm_state.state  FROM alarm_state INNER JOIN  alarm_message ON alarm_state.id_message = alarm_message.id  WHERE (alarm_message.date_end IS NULL) AND (alarm_state.savetime > @minSaveTime) and (alarm_message.type_obj+0=@type)"))
                {
                    command.Connection = connection;

                    command.Parameters.AddWithValue("@type", (int)type);
                    command.Parameters.AddWithValue("@minSaveTime", moreThan);

                    result.Load(command);
                }
            }
            return result;
        }

        public static void UpdateDiagState(long deviceKey, int channel, int state)
        {
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                // Marks every stored state of the device channel, across all objects and rules,
                // with rule_key -1 and the given state. InsertDiagState later deletes such rows,
                // and GetExpertStatesByObject leaves them out.
                using (var command = new MySqlCommand("update diag_result_state set rule_key=-1, state=@state where device_unique_key=@device_unique_key and channel=@channel;"))
                {
                    command.Connection = connection;

                    command.Parameters.AddWithValue("@device_unique_key", deviceKey);
                    command.Parameters.AddWithValue("@state", state);
                    command.Parameters.AddWithValue("@channel", channel);

                    command.ExecuteNonQuery();
                }
            }
        }

        public static List<Tuple<UInt32, Int32, UInt32>> GetExpertStatesByObject(long idObject)
        {
            try
            {
                var result = new List<Tuple<UInt32, Int32, UInt32>>();

                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // rule_key>=0 leaves out the rows UpdateDiagState has marked with -1.
                    using (var command = new MySqlCommand("SELECT device_unique_key, state, channel FROM diag_result_state WHERE id_object=@idObject and rule_key>=0", connection))
                    {
                        command.Parameters.AddWithValue("@idObject", idObject);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(new Tuple<UInt32, Int32, UInt32>(reader.GetUInt32("device_unique_key"), reader.GetInt32("state"), reader.GetUInt32("channel")));
                            }
                        }
                    }
                }

                return result;
            }
            catch
            {
                return new List<Tuple<uint, int, uint>>();
            }
        }

        public static void UpdateMessageInfo(UInt32 messageId, Int32 state, UInt32 deviceKey, DateTime time, int channel, String info)
        {
            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand("update alarm_message_info set info=@info where id_message=@id_message and device_key=@device_key and state=@state and channel=@channel and time=@time", connection))
                    {
                        command.Parameters.AddWithValue("@id_message", messageId);
                        command.Parameters.AddWithValue("@device_key", deviceKey);
                        command.Parameters.AddWithValue("@state", state);
                        command.Parameters.AddWithValue("@channel", channel);
                        command.Parameters.AddWithValue("@time", time);

                        // An empty info is stored as NULL. Only an existing row matching all five
                        // keys is updated; nothing is inserted.
                        if (String.IsNullOrEmpty(info))
                        {
                            command.Parameters.AddWithValue("@info", null);
                        }
                        else
                        {
                            command.Parameters.AddWithValue("@info", info);
                        }

                        if (command.ExecuteNonQuery() > 0)
                        {
                            return;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        public static void AppendMessageInfo(UInt32 messageId, Int32 state, Int64 deviceKey, DateTime time, int channel, SavedReport info, UInt32 objectId)
        {
            // Local helper that loads the current report for one object and returns null on any
            // failure.
            Report TryLoadCurrentReport(UInt32 currentReportObjectId)
            {
                try
                {
                    return Diagnostic.SqlCommands.LoadReport(new List<Int64>() { currentReportObjectId });
                }
                catch
                {
                    return null;
                }
            }

            try
            {
                using (var connection = new MySqlConnection(ConnectionString))
                {
                    connection.Open();

                    // When the newest stored state for this message, device and channel equals the
                    // new state, nothing is inserted, so repeated calls with an unchanged state
                    // add no rows.
                    using (var command = new MySqlCommand("select state from alarm_message_info where id_message=@id_message and device_key=@device_key and channel=@channel order by time desc limit 1", connection))
                    {
                        command.Parameters.AddWithValue("@id_message", messageId);
                        command.Parameters.AddWithValue("@device_key", deviceKey);
                        command.Parameters.AddWithValue("@channel", channel);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                if (reader.GetInt32("state") == state)
                                {
                                    return;
                                }
                            }
                        }
                    }
                    using (var command = new MySqlCommand("insert into alarm_message_info (id_message,device_key,state,channel,time,info) values (@id_message,@device_key,@state,@channel,@time,@info)", connection))
                    {
                        command.Parameters.AddWithValue("@id_message", messageId);
                        command.Parameters.AddWithValue("@device_key", deviceKey);
                        command.Parameters.AddWithValue("@state", state);
                        command.Parameters.AddWithValue("@channel", channel);
                        command.Parameters.AddWithValue("@time", time);
                        // A null report stores NULL in info.
                        if (info == null)
                        {
                            command.Parameters.AddWithValue("@info", null);
                        }
                        else
                        {
                            Report full = null;
                            // With IncludeAllDevicesInReport, the object's current report is
                            // loaded and reduced with ConvertToSavedReport. If either step fails,
                            // the given report is stored instead.
                            if (ServerVariables.Factory.IncludeAllDevicesInReport)
                            {
                                full = TryLoadCurrentReport(objectId);
                            }

                            if (full != null)
                            {
                                var v = ConvertToSavedReport(full, objectId);
                                if (v != null)
                                {
                                    info = v;
                                }
                            }

                            // The report is stored as its serialized string form.
                            command.Parameters.AddWithValue("@info", info.StringSerializeAs<SavedReport>());
                        }
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Конвертирует полуценный отчет в сохраняемый - то есть с информацией только непосредственно по объекту и его устройствам без устройств-последователей
        /// </summary>
        /// <param name="full">Полноценный отчет</param>
        /// <param name="objectId">Объект, по которому формируется отчет</param>
        /// <returns></returns>
        private static SavedReport ConvertToSavedReport(Report full, UInt32 objectId)
        {
            try
            {
                Int32 order = 0;
                var result = new SavedReport() { Elements = new ReportElementCollection() };
                // Takes the parts of this object that have elements and groups them by device key.
                // The groups are ordered by their highest element order.
                foreach (
                    var p in
                        full.Parts.Where(p=>p.ObjectId==objectId && p.Elements.Count>0)
                            .GroupBy(i => i.DeviceKey)
                            .OrderBy(p => p.Max(
                                e => e.Elements.Max(
                                    o => o.Order))))
                {
                    var allEl = p.SelectMany(s => s.Elements);
                    var prevOrder = Int32.MinValue;
                    // Renumbers element orders densely across all groups, with equal orders
                    // sharing a number. Example: a first group with orders 5, 5, 9 becomes 1, 1,
                    // 2, and the next group continues at 3.
                    foreach (var el in allEl.OrderBy(i => i.Order))
                    {
                        if (prevOrder != el.Order)
                        {
                            order++;
                        }

                        prevOrder = el.Order;
                        // Changes the elements of full in place and adds the same element objects
                        // to the result.
                        el.Order = order;
                        result.Elements.Add(el);
                    }
                }

                return result;
            }
            catch
            {
                return null;
            }
        }

        public static List<StateCondition> GetNotFinalizedConditions()
        {
            List<StateCondition> result = new List<StateCondition>();
            using (var connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();

                using (var command = new MySqlCommand(@"SELECT alarm_state_condition.*  FROM    alarm_state_condition  INNER JOIN alarm_state  ON alarm_state_condition.id_state = alarm_state.id  INNER JOIN alarm_message  ON alarm_state.id_message = alarm_message.id  WHERE  alarm_message.date_end is NULL", connection))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var sc = new StateCondition()
                            {
                                StateId = reader.GetInt32("id_state"),
                                Id = reader.GetInt32("id"),
                                Description = reader.GetString("description"),
                                State = reader.GetInt32("state")
                            };

                            // caller is read only when the column exists and is not NULL.
                            if (HasColumn(reader, "caller") && !reader.IsNull("caller"))
                            {
                                sc.Caller = reader.GetString("caller");
                            }

                            result.Add(sc);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Нужно ли пропустить помещение сигнала в архив
        /// </summary>
        /// <param name="id">Идентификатор устройства</param>
        /// <param name="value">Значение</param>
        /// <param name="connection">Соединение</param>
        /// <param name="absChange">Шаг записи</param>
        /// <param name="readTime">Время чтения сигнала</param>
        /// <returns></returns>
        private static bool SkipNeeded(Int64 id, Double value, MySqlConnection connection, double absChange, DateTime readTime)
        {
            try
            {
                // The value cache is checked first; the database is queried only when it has
                // nothing for the id.
                CachedValue value2 = ValueCache.Instance.GetValue(id);
                if (value2 != null)
                {
                    // Compares as float. A change larger than absChange is written. Example:
                    // absChange 0.5, cached 20.0, new 20.3 gives a difference of 0.3, so the value
                    // is skipped unless the time rule below applies.
                    if (Math.Abs((Single)value2.Value - (Single)value) > absChange)
                    {
                        value2.IsWritedInDb();
                        return false;
                    }

                    // A value is also written when more than 3 hours have passed since the last
                    // database write, even without a change. Both write paths mark the cache entry
                    // as written.
                    if (readTime - value2.LastDBTime > TimeSpan.FromHours(3))
                    {
                        value2.IsWritedInDb();
                        return false;
                    }

                    return true;
                }

                // Without a cache entry, the newest online row is compared using the same two
                // rules.
                using (var command = new MySqlCommand("select value, savetime from dat_measures_online where (id_item=@ID_ITEM) order by savetime desc limit 1;", connection))
                {
                    command.Parameters.AddWithValue("@ID_ITEM", id);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var val = reader.GetFloat("value");
                            var time = reader.GetDateTime("savetime");

                            if (Math.Abs((Single)val - (Single)value) > absChange)
                            {
                                return false;
                            }

                            if (readTime - time > TimeSpan.FromHours(3))
                            {
                                return false;
                            }

                            return true;
                        }
                    }
                }
            }
            catch
            {
            }
            // No stored value or an error gives false, so the value is archived.
            return false;
        }

        /// <summary>
        /// Pairs a cached item with the local time it was built.
        /// </summary>
        private class CacheEntry<T>
        {
            public CacheEntry(T item)
            {
                Item = item;
                Time = DateTime.Now;
            }

            public T Item { get; set; }

            public DateTime Time { get; set; }

            public bool IsExpired(TimeSpan span)
            {
                // Expired only when strictly older than span.
                return DateTime.Now - Time > span;
            }
        }

        /// <summary>
        /// AddDeviceRedisters checks only for DiagnosticOnly, so the other two values select the
        /// same registers.
        /// </summary>
        public enum RegisterQueryMode
        {
            IgnoreDiagnostic,
            DiagnosticOnly,
            NoValues
        }
    }
}
