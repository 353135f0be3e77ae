/*
 * Reads and writes diagnostic data in a MySQL database through static methods that share one
 * connection string. Each method opens its own connection, runs parameterised or composed SQL, and
 * disposes everything before returning. The exception is SaveReport, which runs on a connection
 * the caller supplies. Channel lookups and the channel-info readers turn any failure into an empty
 * result. The stand-alone binding and settings methods let errors propagate. Report methods keep
 * three tables in step: diag_result holds one row per object, device and expert key;
 * diag_result_report holds its text elements; diag_result_state is cleared alongside diag_result.
 */
using DevicObjectChannelInfo = JalvaRel.Server.Diagnostic.DevicObjectChannelInfo;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using netExtensionLib.Sql;
using JalvaRel.Reporting;
using MySql.Data.MySqlClient;

namespace JalvaRel.Server.Diagnostic
{
    /// <summary>
    /// Stateless apart from ConnectionString, so every method can be called on its own; no call
    /// order is required beyond having results in diag_result before LoadReport or SaveReport.
    /// </summary>
    public static class SqlCommands
    {
        /// <summary>
        /// Read at the start of every method, so changing it redirects all later calls, but not
        /// queries already running; the default points at a MySQL server on the local loopback
        /// address.
        /// </summary>
        public static string ConnectionString { get; set; }= "server=127.0.0.1;user id=root;password=<password>;persistsecurityinfo=True";

        /// <summary>
        /// Возвращает список каналов экземпляра
        /// </summary>
        public static IEnumerable<KeyValuePair<long, string>> GetChannelNamesById(long deviceId)
        {
            // Any exception from opening, querying or casting is swallowed by the catch below, and
            // the caller gets an empty sequence instead.
            try
            {
                // The connection is disposed on every exit path, including the early return of the
                // list from inside the using block.
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    var ret = new List<KeyValuePair<long, string>>();
                    conn.Open();
                    // Keeps only groups with a non-null channel whose fn_GetRootGroup result is a
                    // group attached to the device; the device is matched by its id_device primary
                    // key here, unlike GetChannelNames, which matches unique_number.
                    using (var cmd = new MySqlCommand(
                        @"SELECT        dic_group.channel, dic_group.s_name
FROM            dic_group INNER JOIN
                         dat_device_group ON fn_GetRootGroup(dic_group.id_group) = dat_device_group.id_group INNER JOIN
                         dat_device ON dat_device_group.id_device = dat_device.id_device
WHERE        (dic_group.channel IS NOT NULL) AND (dat_device.id_device = @id_device)", conn))
                    {
                        // The parameter is bound as a value rather than spliced into the text, so
                        // the query string stays constant for every device id.
                        cmd.Parameters.AddWithValue("@id_device",deviceId);

                        using (var dr = cmd.ExecuteReader())
                        {
                            // Channel is read as an unsigned 32-bit value and widened into the
                            // long key; one pair is produced per matching group row, so duplicates
                            // in the database give duplicate pairs.
                            while (dr.Read())
                                ret.Add(new KeyValuePair<long, string>(dr.GetUInt32(0),dr.GetString(1)));
                        }
                    }
                    return ret;
                }
            }
            catch
            {
                // An empty array rather than null, so callers can enumerate the result without a
                // null check.
                return new KeyValuePair<long, string>[0];
            }
        }

        /// <summary>
        /// Возвращает список каналов экземпляра
        /// </summary>
        public static IEnumerable<KeyValuePair<uint, string>> GetChannelNames(long deviceUniqueKey)
        {
            // Same query and error handling as GetChannelNamesById, but the device is selected by
            // dat_device.unique_number and keys are uint.
            try
            {
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    var ret = new List<KeyValuePair<uint, string>>();
                    conn.Open();
                    using (var cmd = new MySqlCommand(
                        @"SELECT        dic_group.channel, dic_group.s_name
FROM            dic_group INNER JOIN
                         dat_device_group ON fn_GetRootGroup(dic_group.id_group) = dat_device_group.id_group INNER JOIN
                         dat_device ON dat_device_group.id_device = dat_device.id_device
WHERE        (dic_group.channel IS NOT NULL) AND (dat_device.unique_number = @deviceKey)", conn))
                    {
                        // deviceUniqueKey is compared with unique_number, not id_device; passing
                        // an id here matches a different device or none.
                        cmd.Parameters.AddWithValue("@deviceKey", deviceUniqueKey);

                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                                ret.Add(new KeyValuePair<uint, string>(dr.GetUInt32(0),dr.GetString(1)));
                        }
                    }
                    return ret;
                }
            }
            catch
            {
                // On any failure an empty array is returned, so a connection error looks the same
                // as a device with no channels.
                return new KeyValuePair<uint, string>[0];
            }
        }

        /// <summary>
        /// Возвращает информацию по каналам всех экземпляров
        /// </summary>
        public static IEnumerable<DevicObjectChannelInfo> GetAllChannelInfo()
        {
            // Reads every row of dat_device_object_channel for all devices, with no filter, so the
            // result size grows with the table.
            try
            {
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    var ret = new List<DevicObjectChannelInfo>();
                    conn.Open();
                    using (var cmd = new MySqlCommand("SELECT id_device, id_object, channel, mode FROM dat_device_object_channel", conn))
                    {
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                               // Columns are read by ordinal, matching the SELECT list order: 0 =
                               // id_device, 1 = id_object, 2 = channel; mode is selected but not
                               // mapped onto the result.
                               ret.Add(new DevicObjectChannelInfo {Channel = dr.GetInt32(2),ObjectId = dr.GetInt32(1), DeviceId = dr.GetUInt32(0)});
                            }
                        }
                    }
                    return ret;
                }
            }
            catch
            {
                // Errors are swallowed and produce an empty array, as in the other channel
                // readers.
                return new DevicObjectChannelInfo[0];
            }
        }

        /// <summary>
        /// Возвращает информацию по каналам экземпляра
        /// </summary>
        public static IEnumerable<DevicObjectChannelInfo> GetChannelInfoByKey(long deviceKey)
        {
            // Same mapping as GetAllChannelInfo, restricted through the join to the device whose
            // unique_number equals deviceKey.
            try
            {
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    var ret = new List<DevicObjectChannelInfo>();
                    conn.Open();
                    using (var cmd = new MySqlCommand(@"SELECT        dat_device_object_channel.id_device, dat_device_object_channel.id_object, dat_device_object_channel.channel,
                         dat_device_object_channel.mode
FROM            dat_device_object_channel INNER JOIN
                         dat_device ON dat_device_object_channel.id_device = dat_device.id_device
WHERE        (dat_device.unique_number = @uniqueKey)", conn))
                    {
                        // An unknown key simply yields no rows, so the caller gets an empty list
                        // rather than an error.
                        cmd.Parameters.AddWithValue("@uniqueKey", deviceKey);
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Ordinals must stay aligned with the SELECT list above, which
                                // names the columns explicitly in the same order as
                                // GetAllChannelInfo.
                                ret.Add(new DevicObjectChannelInfo { Channel = dr.GetInt32(2), ObjectId = dr.GetInt32(1), DeviceId = dr.GetUInt32(0) });
                            }
                        }
                    }
                    return ret;
                }
            }
            catch
            {
                // Empty array on any failure.
                return new DevicObjectChannelInfo[0];
            }
        }

        /// <summary>
        /// Получить параметры автономных связок
        /// </summary>
        public static List<StandAloneBinding> GetStandAlones(long deviceKey, long objectId)
        {
            // No try/catch here: connection or query errors propagate to the caller, unlike the
            // channel readers above.
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                
                using (var cmd = new MySqlCommand("select * from diag_stand_alone_expert_bindings where device_unique_key=@device and id_object=@object",conn))
                {
                    cmd.Parameters.AddWithValue("@device", deviceKey);
                    cmd.Parameters.AddWithValue("@object", objectId);
                    using (var dr = cmd.ExecuteReader())
                    {
                        var ret = new List<StandAloneBinding>();
                        while (dr.Read())
                        {
                            // DeviceUniqueKey is taken from the argument rather than the row,
                            // since the WHERE clause guarantees they are equal.
                            var item = new StandAloneBinding
                            {
                                Id = dr.GetUInt32("id"),
                                DeviceUniqueKey = deviceKey,
                            };
                            // RuleId is assigned only when id_rule is not NULL, so the item keeps
                            // its default otherwise.
                            if (!dr.IsNull("id_rule"))
                                item.RuleId = dr.GetUInt32("id_rule");
                            // The column is checked for existence before reading, so a table
                            // without id_rule_external still loads and leaves ExternalRuleId at
                            // its default.
                            if (dr.HasColumn("id_rule_external") && !dr.IsNull("id_rule_external"))
                                item.ExternalRuleId = dr.GetUInt32("id_rule_external");
                            
                            ret.Add(item);
                        }

                        return ret;
                    }
                }
            }
        }

        /// <summary>
        /// Получить параметры настроек для автономных связок
        /// </summary>
        public static List<StandAloneSetting> GetStandAloneSettings()
        {
            // The list is created outside the connection so it is returned after the connection
            // has been disposed; errors are not caught.
            var ret = new List<StandAloneSetting>();
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();

                // Each setting row is joined to its binding through id_standalone = id, which
                // supplies the device key, object and external rule that the settings table does
                // not store.
                using (var cmd = new MySqlCommand("SELECT diag_stand_alone_expert_bindings.id_rule_external, diag_stand_alone_expert_bindings.device_unique_key, diag_stand_alone_expert_bindings.id_object, diag_stand_alone_expert_bindings_settings.* " +
                    " FROM diag_stand_alone_expert_bindings_settings INNER JOIN diag_stand_alone_expert_bindings " +
                    " ON diag_stand_alone_expert_bindings_settings.id_standalone = diag_stand_alone_expert_bindings.id", conn))
                {
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // IdExternal uses 0 to stand for a NULL id_rule_external;
                            // device_unique_key, id_object, s_key, data_type and value are read
                            // directly, so a NULL in any of them throws.
                            ret.Add(new StandAloneSetting
                            {
                                DeviceKey = dr.GetUInt32("device_unique_key"),
                                ObjectId = dr.GetUInt32("id_object"),
                                IdExternal = dr.IsNull("id_rule_external") ? 0u : dr.GetUInt32("id_rule_external"),
                                IdStandAlone = dr.GetUInt32("id_standalone"),
                                Key = dr.GetString("s_key"),
                                DataType = dr.GetInt32("data_type"),
                                Value = dr.GetString("value")
                            });
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Удалить параметры вариантов автономных связок
        /// </summary>
        public static void DeleteStandAloneSettings(long idStandAlone, string key)
        {
            // Removes only the one setting identified by the pair (id_standalone, s_key); if no
            // row matches, nothing is deleted and no error is raised.
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = 
                    new MySqlCommand("delete from diag_stand_alone_expert_bindings_settings where id_standalone=@id_standalone and s_key=@s_key",conn))
                {
                    cmd.Parameters.AddWithValue("@id_standalone", idStandAlone);
                    cmd.Parameters.AddWithValue("@s_key", key);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Удалить параметры вариантов автономных связок
        /// </summary>
        public static void DeleteStandAloneSettings(long idStandAlone)
        {
            // Removes every setting of the given binding, whatever its key.
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = 
                    new MySqlCommand("delete from diag_stand_alone_expert_bindings_settings where id_standalone=@id_standalone",conn))
                {
                    cmd.Parameters.AddWithValue("@id_standalone", idStandAlone);
                    cmd.ExecuteNonQuery();
                }                
            }
        }

        /// <summary>
        /// Acts as an upsert for each setting over one shared connection: it tries an UPDATE keyed
        /// by (id_standalone, s_key), and only if no row was affected does it INSERT a new row.
        /// Settings are processed in list order with no transaction, so a failure part-way leaves
        /// the earlier ones written.
        /// </summary>
        public static void SetStandAloneSettings(List<StandAloneSetting> settings)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                foreach (var setting in settings)
                {
                    using (var cmd = new MySqlCommand(
                        "update diag_stand_alone_expert_bindings_settings set data_type=@data_type, value=@value  where id_standalone=@id_standalone and s_key=@s_key", conn))
                    {
                        cmd.Parameters.AddWithValue("@id_standalone", setting.IdStandAlone);
                        cmd.Parameters.AddWithValue("@s_key", setting.Key);
                        cmd.Parameters.AddWithValue("@data_type", setting.DataType);
                        cmd.Parameters.AddWithValue("@value", setting.Value);
                        // When the update reports at least one affected row, the insert below is
                        // skipped for this setting.
                        if (cmd.ExecuteNonQuery() > 0)
                            continue;
                    }
                    // Reached only when the update touched no row, so a new (id_standalone, s_key)
                    // row is created with the same four values.
                    using (var cmd = new MySqlCommand("insert into diag_stand_alone_expert_bindings_settings (id_standalone,s_key,data_type,value) values (@id_standalone,@s_key,@data_type,@value)",conn))
                    {
                        cmd.Parameters.AddWithValue("@id_standalone", setting.IdStandAlone);
                        cmd.Parameters.AddWithValue("@s_key", setting.Key);
                        cmd.Parameters.AddWithValue("@data_type", setting.DataType);
                        cmd.Parameters.AddWithValue("@value", setting.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes results and states for a set of objects; ids are de-duplicated and inlined as a
        /// comma list, e.g. {5, 7, 5} gives "in (5, 7)". Errors are not caught.
        /// </summary>
        public static void CleanupReportSndStatesByObjects(IEnumerable<long> ids)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var ids_set = string.Join(", ", ids.Distinct());
                // diag_result is cleared first, then diag_result_state with the same id list; the
                // two deletes are not in a transaction.
                using (var cmd = new MySqlCommand($"delete from diag_result where id_object in ({ids_set})", conn))
                {
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = new MySqlCommand($"delete from diag_result_state where id_object in ({ids_set})", conn))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Clears diag_result_state for the given device unique keys, de-duplicated and joined the
        /// same way, e.g. {12, 12, 40} gives "in (12, 40)"; any error is silently ignored.
        /// </summary>
        public static void CleanupRsultStateByDevices(IEnumerable<long> keys)
        {
            try
            {
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    conn.Open();
                    var keys_set = string.Join(", ", keys.Distinct());
                    using (var cmd = new MySqlCommand($"delete from diag_result_state where device_unique_key in ({keys_set})", conn))

                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Creates a binding row linked to an external rule and returns its new auto-increment id,
        /// read from LastInsertedId and narrowed to uint.
        /// </summary>
        public static uint InsertStandAloneWithExternalRule(long externalRuleId,long deviceKey, IEnumerable<uint> channels, long objectId)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand("insert into diag_stand_alone_expert_bindings (device_unique_key,id_object,id_rule_external) values (@device_unique_key,@id_object,@id_rule_external)", conn))
                {
                    cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                    cmd.Parameters.AddWithValue("@id_object", objectId);
                    cmd.Parameters.AddWithValue("@id_rule_external", externalRuleId);

                    cmd.ExecuteNonQuery();
                    // LastInsertedId belongs to this command's insert on this connection, so it is
                    // not affected by inserts made on other connections.
                    return (uint)cmd.LastInsertedId;
                }
            }
        }

        /// <summary>
        /// Deletes bindings matching all three values together; other bindings of the same device
        /// or object are kept. Their settings rows are not touched here.
        /// </summary>
        public static void DropStandAloneByExternalRule(long externalRuleId, long deviceKey, long objectId)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand("delete from diag_stand_alone_expert_bindings where device_unique_key=@device and id_object=@object and id_rule_external=@rule", conn))
                {
                    cmd.Parameters.AddWithValue("@device", deviceKey);
                    cmd.Parameters.AddWithValue("@object", objectId);
                    cmd.Parameters.AddWithValue("@rule", externalRuleId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes every binding of one device, regardless of object or rule.
        /// </summary>
        public static void DropStandAloneBydevice(long deviceKey)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand("delete from diag_stand_alone_expert_bindings where device_unique_key=@device", conn))
                {
                    cmd.Parameters.AddWithValue("@device", deviceKey);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Same join as GetChannelNames, with the join order written the other way round, but
        /// columns are read by name and the key is a uint; any failure yields an empty list.
        /// </summary>
        public static List<KeyValuePair<uint, string>> GetChannelsFromGroups(uint deviceKey)
        {
            try
            {
                var ret = new List<KeyValuePair<uint, string>>();
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new MySqlCommand(
                        "SELECT dic_group.channel, dic_group.s_name FROM dat_device_group " +
                        " INNER JOIN dic_group " +
                        " ON dat_device_group.id_group = fn_getRootGroup(dic_group.id_group) " +
                        " INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device " +
                        " WHERE (dat_device.unique_number=@key) AND (dic_group.channel IS NOT NULL)", conn))
                    {
                        cmd.Parameters.AddWithValue("@key", deviceKey);
                        using (var dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Reading by column name keeps this mapping valid even if the
                                // SELECT list is reordered.
                                ret.Add(new KeyValuePair<uint, string>(dr.GetUInt32("channel"),
                                    dr.GetString("s_name")));
                            }
                        }
                    }
                }
                return ret;
            }
            catch
            {
                return new List<KeyValuePair<uint, string>>();
            }
        }
        #region Отчеты

        /// <summary>
        /// Rebuilds a Report from the database. It loads diag_result rows, optionally limited to
        /// objectFilter, then fetches each object's diag_result_report rows with one query per
        /// object. It groups the results by device key and then by expert key, and produces one
        /// ReportPart per (object, device, expert) combination. A null or empty filter loads every
        /// result.
        /// </summary>
        public static Report LoadReport(List<long> objectFilter)
        {
            var report = new Report();
            // The name cmd holds a DataTable that buffers the whole diag_result selection, so the
            // reader is closed before the per-object queries reuse the connection.
            using (var cmd = new DataTable())
            {
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    conn.Open();
                    string commandString = "select * from diag_result";
                    if (objectFilter!=null && objectFilter.Count>0)
                        commandString += $" where id_object in ({string.Join(", " , objectFilter.Distinct())})";
                    using (var command = new MySqlCommand(commandString, conn))
                    {
                        cmd.Load(command);
                    }

                    // One pass per distinct id_object; e.g. results for objects 1 and 2 cause two
                    // diag_result_report queries.
                    foreach (var objgroup in cmd.Rows.OfType<DataRow>().GroupBy(i=>i.GetCellAs<uint>("id_object")))
                    {
                        using (var command2 =
                            new MySqlCommand(
                                $"select * from diag_result_report where id_result in ({String.Join(", ",objgroup.Select(o=>o.GetCellAs<uint>("id_result")).Distinct())})", conn))
                        {
                            using (DataTable res = new DataTable())
                            {
                                res.Load(command2);

                                // Inside one object, rows with device keys 10 and 11 and expert
                                // key 2 each become their own part, giving two parts.
                                foreach (var group in objgroup.GroupBy(i => i.GetCellAs<uint>("device_unique_key")))
                                {
                                    foreach (var group2 in group.GroupBy(i=>i.GetCellAs<int>("expert_key")))
                                    {
                                        // SaveTime and Severity come from the first row of the
                                        // group; any other rows in it only contribute their report
                                        // elements.
                                        var selected = group2.FirstOrDefault();
                                        if (selected == null)
                                            continue;
                                        var rep = new ReportPart()
                                        {
                                            ObjectId = objgroup.Key,
                                            DeviceKey = group.Key,
                                            RuleKey = group2.Key,
                                            SaveTime = selected.GetCellAs<DateTime>("savetime"),
                                            Severity = (Severity) selected.GetCellAs<int>("state")
                                        };
                                        // Collects every element whose id_result belongs to any
                                        // result row in this (device, expert) group; elements keep
                                        // the order of res, and their Order comes from out_order.
                                        foreach (var r in res.Rows.OfType<DataRow>().Where(c =>
                                            group2.Any(g => g.GetCellAs<uint>("id_result") == c.GetCellAs<uint>("id_result"))))
                                        {
                                            var repEl = new ReportElement(r.GetCellAs<string>("s_text"),
                                                (ReportElementType) r.GetCellAs<int>("element_type"))
                                            {
                                                FontColor = r.GetCellAs<string>("font_color"),
                                                FontSize = r.GetCellAs<int>("font_size"),
                                                WidthIndex = r.GetCellAs<float>("width_index"),
                                                Owner = rep,
                                                ResultId = r.GetCellAs<uint>("id_result"),
                                            };

                                            // NULL t_col or t_row becomes a null Column or Row, so
                                            // the element has no table position.
                                            repEl.Column = r.IsNull("t_col") ? null : r.GetCellAs<int>("t_col");
                                            repEl.Row = r.IsNull("t_row") ? null : r.GetCellAs<int>("t_row");
                                            repEl.Order = r.GetCellAs<int>("out_order");

                                            rep.Elements.Add(repEl);
                                        }
                                        
                                        // A part is added even when no elements matched, so it
                                        // still carries its time and severity.
                                        report.Parts.Add(rep);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return report;
        }

        /// <summary>
        /// Empties diag_result and then diag_result_state in two separate deletes, with no filter
        /// and no transaction.
        /// </summary>
        public static void DropReport()
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                using (var command = new MySqlCommand("delete from diag_result", conn))
                {
                    command.ExecuteNonQuery();
                }
                using (var command = new MySqlCommand("delete from diag_result_state", conn))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Clears a device's older results and keeps the ones just written. First it deletes the
        /// report elements of the device's results not listed in insertedResults. Then it resets
        /// those same results to state 0 with the given time. With an empty list, no exclusion is
        /// added and every result of the device is cleared. Errors are swallowed.
        /// </summary>
        public static void CleanupReportResults(long deviceKey, List<uint> insertedResults, DateTime time)
        {
            try
            {
                var SubForResultsIn = string.Empty;
                if (insertedResults.Count > 0)
                    SubForResultsIn = $"AND id_result NOT IN ({string.Join(", ", insertedResults)})";
                string command = "DELETE FROM diag_result_report WHERE id_result IN (SELECT id_result FROM diag_result WHERE device_unique_key=@device_unique_key {0})";
                string command2 = "update diag_result SET state=0,savetime=@savetime WHERE device_unique_key=@device_unique_key {0}";
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    conn.Open();


                    // The element delete runs before the state reset; both use the same device and
                    // exclusion filter, so they affect the same set of results.
                    using (var cmd = new MySqlCommand(string.Format(command, SubForResultsIn), conn))
                    {
                        cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        cmd.ExecuteNonQuery();
                    }

                    using (var cmd = new MySqlCommand(string.Format(command2, SubForResultsIn), conn))
                    {
                        cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        cmd.Parameters.AddWithValue("@savetime", time);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Upserts one diag_result row and then replaces its report elements. It looks for an
        /// existing row first, updates it if found or inserts one otherwise, and passes the
        /// resulting id to SaveReport. It returns that id as uint, or 0 if any step throws, so 0
        /// also means nothing may have been saved.
        /// </summary>
        public static uint InsertReport(DateTime savetime, int state, Report report, int? deviceKey,
            int? bindingId, double alarmFactor, int ruleType, long objectId)
        {
            try
            {
                using (var conn = new MySqlConnection(ConnectionString))
                {
                    conn.Open();

                    long? id = null;
                    // AND binds tighter than OR, so a row matches either as a binding-level result
                    // (device NULL, same binding and expert) or as a device-level one (binding
                    // NULL, same device, expert and object). With a null bindingId the first
                    // alternative can never match, because "= NULL" is never true.
                    using (var selectMax = new MySqlCommand(
                        "SELECT        MAX(id_result) AS maxResult\r\nFROM            diag_result\r\n" +
                        "WHERE        (device_unique_key IS NULL) AND (id_binding = @binding) AND (expert_key = @expert) OR\r\n" +
                        "                         (device_unique_key = @device) AND (id_binding IS NULL) " +
                        "AND (expert_key = @expert) AND (id_object = @id_object)"
                        , conn))
                    {
                        selectMax.Parameters.AddWithValue("@binding", bindingId);
                        selectMax.Parameters.AddWithValue("@expert", ruleType);
                        selectMax.Parameters.AddWithValue("@device", deviceKey);
                        selectMax.Parameters.AddWithValue("@id_object", (int)objectId);

                        var result = selectMax.ExecuteScalar();
                        // MAX over no rows gives DBNull, which leaves id null and sends the code
                        // to the INSERT branch.
                        if (result != DBNull.Value && result is IConvertible)
                            id = Convert.ToInt64(result);
                    }

                    

                   // When several rows match, only the one with the highest id_result is updated;
                   // the others are left as they are.
                   if (id.HasValue)
                        using (var cmd = new MySqlCommand(
                            "UPDATE       diag_result\r\nSET                id_binding = @id_binding, device_unique_key = @device_unique_key, savetime = @savetime, state = @state, alarm_factor = @factor, expert_key = @expert,\r\n                         id_object = @object_id\r\nWHERE        (id_result = @Original_id_result)", conn))
                        {
                            cmd.Parameters.AddWithValue("@id_binding", bindingId);
                            cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                            cmd.Parameters.AddWithValue("@savetime", savetime);
                            cmd.Parameters.AddWithValue("@state", state);
                            // alarmFactor is bound as decimal, as is WidthIndex in SaveReport.
                            cmd.Parameters.AddWithValue("@factor", (decimal) alarmFactor);
                            cmd.Parameters.AddWithValue("@expert", ruleType);
                            cmd.Parameters.AddWithValue("@object_id", (int) objectId);
                            cmd.Parameters.AddWithValue("@Original_id_result", Convert.ToInt32(id));
                            cmd.ExecuteNonQuery();
                        }
                    else
                        using (
                            var cmd = new MySqlCommand(
                                "INSERT INTO diag_result (id_binding, device_unique_key, savetime, state, alarm_factor, expert_key, id_object) VALUES (@id_binding, @device_unique_key, @savetime, @state, @factor, @expert, @id_object);",
                                conn))
                        {
                            cmd.Parameters.AddWithValue("@id_binding", bindingId);
                            cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                            cmd.Parameters.AddWithValue("@savetime", savetime);
                            cmd.Parameters.AddWithValue("@state", state);
                            cmd.Parameters.AddWithValue("@factor", (decimal) alarmFactor);
                            cmd.Parameters.AddWithValue("@expert", ruleType);
                            cmd.Parameters.AddWithValue("@id_object", (int) objectId);
                            cmd.ExecuteNonQuery();
                            // The id of the new row comes from LastInsertedId of this insert on
                            // the same connection.
                            id = cmd.LastInsertedId;
                        }

                    // Called while the connection is still open, so the elements are written on
                    // the same connection that produced id.
                    SaveReport(report, id, conn);

                    return Convert.ToUInt32(id);
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Replaces all report elements of one result on an already open connection owned by the
        /// caller, who must also dispose it. Existing rows for the id are deleted first, then every
        /// element of every part in report is inserted under that same id. Exceptions propagate to
        /// the caller.
        /// </summary>
        public static void SaveReport(Report report, object id, MySqlConnection connection)
        {
            // Deleting before inserting makes repeated saves for one id replace its element set
            // rather than add to it.
            using (var cmd = new MySqlCommand("DELETE FROM diag_result_report WHERE (id_result = @result)", connection))
            {
                cmd.Parameters.AddWithValue("@result", Convert.ToInt32(id));
                cmd.ExecuteNonQuery();
            }

            // Elements from all parts are flattened into one list, so part boundaries are not
            // stored; every row gets the same id_result.
            foreach (var element in report.Parts.SelectMany(p=>p.Elements))
            {
                using (var insertCmd = new MySqlCommand(
                    "INSERT INTO diag_result_report\r\n                         (id_result, out_order, s_text, t_row, t_col, element_type, width_index, font_size, font_color)\r\n" +
                    "VALUES        (@resultId, @order, @text, @row, @col, @type, @width, @fontSize, @fontColor)", connection))
                {
                    insertCmd.Parameters.AddWithValue("@resultId", Convert.ToInt32(id));
                    insertCmd.Parameters.AddWithValue("@order", element.Order);
                    // A null Text is stored as an empty string; Row and Column are bound as they
                    // are, so nulls are passed through to the database.
                    insertCmd.Parameters.AddWithValue("@text", element.Text ?? string.Empty);
                    insertCmd.Parameters.AddWithValue("@row", element.Row);
                    insertCmd.Parameters.AddWithValue("@col", element.Column);
                    insertCmd.Parameters.AddWithValue("@type", element.Type);
                    insertCmd.Parameters.AddWithValue("@width", (decimal) element.WidthIndex);
                    insertCmd.Parameters.AddWithValue("@fontSize", element.FontSize);
                    insertCmd.Parameters.AddWithValue("@fontColor", element.FontColor);
                    insertCmd.ExecuteNonQuery();
                }
            }
        }
        #endregion Отчеты
    }
}
