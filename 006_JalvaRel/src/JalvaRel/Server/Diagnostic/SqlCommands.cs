/*
 * Wraps database access for the diagnostic server in static methods. Every method except
 * SaveReport opens its own MySQL connection from the shared ConnectionString, runs one or a few
 * statements, and disposes everything before returning. Channel lookups map a device, by internal
 * id or by unique number, to channel names or to object-channel assignments. Stand-alone expert
 * bindings and their key/value settings are read, upserted and deleted across two linked tables.
 * Diagnostic results live in diag_result, with their report elements in diag_result_report.
 * InsertReport upserts a result row and hands its open connection to SaveReport, while LoadReport
 * rebuilds a Report by grouping result rows by object, device and expert key.
 */
using JalvaRel.Reporting;
using MySql.Data.MySqlClient;
using netExtensionLib.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace JalvaRel.Server.Diagnostic
{
    public static class SqlCommands
    {
        /// <summary>
        /// Each method except SaveReport builds a new MySqlConnection from this value at call time,
        /// so assigning a new value affects only the calls that start afterwards.
        /// </summary>
        public static string ConnectionString { get; set; } = @"server=127.0.0.1;user id=root;password=YOUR_PASSWORD;persistsecurityinfo=True";


        /// <summary>
        /// Returns (channel, s_name) pairs for the device whose row id in dat_device equals
        /// deviceId. Each dic_group row is joined through fn_GetRootGroup(id_group) to the groups
        /// assigned to that device, and rows whose channel is NULL are dropped. Any exception,
        /// whether from opening the connection, running the query or reading a column, returns an
        /// empty array, so a failure looks the same as a device with no channels.
        /// </summary>
        public static IEnumerable<KeyValuePair<uint, string>> GetChannelNamesById(uint deviceId)
        {
            try
            {
                using (var cnt = new MySqlConnection(ConnectionString))
                {
                    var list = new List<KeyValuePair<uint, string>>();
                    cnt.Open();
                    // dic_group is the table carrying channel and s_name; dat_device_group links
                    // devices to groups by id_group.
                    const string sqlText = @"SELECT        dic_group.channel, dic_group.s_name
FROM            dic_group INNER JOIN
                         dat_device_group ON fn_GetRootGroup(dic_group.id_group) = dat_device_group.id_group INNER JOIN
                         dat_device ON dat_device_group.id_device = dat_device.id_device
WHERE        (dic_group.channel IS NOT NULL) AND (dat_device.id_device = @id_device)";
                    using (var cmd = new MySqlCommand(sqlText, cnt))
                    {
                        cmd.Parameters.AddWithValue("@id_device", deviceId);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Columns are read by position: 0 is channel and 1 is s_name, as
                                // ordered in the SELECT. Reordering the select list would swap
                                // what lands in the pair.
                                list.Add(new KeyValuePair<uint, string>(reader.GetUInt32(0), reader.GetString(1)));
                            }
                        }
                    }
                    // The list is fully filled before the reader and connection are disposed, so
                    // the caller enumerates plain data rather than a live reader.
                    return list;
                }
            }catch
            {
                return new KeyValuePair<uint, string>[] { };
            }
        }

        /// <summary>
        /// Same join as GetChannelNamesById, but the device is matched on dat_device.unique_number,
        /// so deviceUniqueKey is the device's unique number, not its row id. An exception also
        /// returns an empty array here.
        /// </summary>
        public static IEnumerable<KeyValuePair<uint, string>> GetChannelNames(uint deviceUniqueKey)
        {
            try
            {
                using (var cnt = new MySqlConnection(ConnectionString))
                {
                    var list = new List<KeyValuePair<uint, string>>();
                    cnt.Open();
                    const string sqlText = @"SELECT        dic_group.channel, dic_group.s_name
FROM            dic_group INNER JOIN
                         dat_device_group ON fn_GetRootGroup(dic_group.id_group) = dat_device_group.id_group INNER JOIN
                         dat_device ON dat_device_group.id_device = dat_device.id_device
WHERE        (dic_group.channel IS NOT NULL) AND (dat_device.unique_number = @deviceKey)";
                    using (var cmd = new MySqlCommand(sqlText, cnt))
                    {
                        cmd.Parameters.AddWithValue("@deviceKey", deviceUniqueKey);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(new KeyValuePair<uint, string>(reader.GetUInt32(0), reader.GetString(1)));
                            }
                        }
                    }
                    return list;
                }
            }
            catch
            {
                return new KeyValuePair<uint, string>[] { };
            }
        }

        /// <summary>
        /// Loads every row of dat_device_object_channel with no filter. The mode column is selected
        /// but never copied into DevicObjectChannelInfo. Any failure returns an empty array.
        /// </summary>
        public static IEnumerable<DevicObjectChannelInfo> GetAllChannelInfo()
        {
            try
            {
                using (var cnt = new MySqlConnection(ConnectionString))
                {
                    var list = new List<DevicObjectChannelInfo>();
                    cnt.Open();
                    const string sqlText = @"SELECT id_device, id_object, channel, mode FROM dat_device_object_channel";
                    using (var cmd = new MySqlCommand(sqlText, cnt))
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Ordinals follow the SELECT: 0 is id_device, 1 is id_object and 2
                                // is channel. A NULL in any of them makes its getter throw. The
                                // catch then discards the rows already read and returns an empty
                                // array.
                                list.Add(new DevicObjectChannelInfo
                                {
                                    Channel = reader.GetInt32(2),
                                    ObjectId = reader.GetInt32(1),
                                    DeviceId = reader.GetUInt32(0)
                                });
                            }
                        }
                    }
                    return list;
                }
            }
            catch
            {
                return new DevicObjectChannelInfo[] { };
            }
        }

        /// <summary>
        /// Returns the object-channel rows of the single device whose dat_device.unique_number
        /// equals deviceKey, found by joining on id_device. Column handling and failure behaviour
        /// match GetAllChannelInfo.
        /// </summary>
        public static IEnumerable<DevicObjectChannelInfo> GetChannelInfoByKey(uint deviceKey)
        {
            try
            {
                using (var cnt = new MySqlConnection(ConnectionString))
                {
                    var list = new List<DevicObjectChannelInfo>();
                    cnt.Open();
                    const string sqlText = @"SELECT        dat_device_object_channel.id_device, dat_device_object_channel.id_object, dat_device_object_channel.channel,
                         dat_device_object_channel.mode
FROM            dat_device_object_channel INNER JOIN
                         dat_device ON dat_device_object_channel.id_device = dat_device.id_device
WHERE        (dat_device.unique_number = @uniqueKey)";
                    using (var cmd = new MySqlCommand(sqlText, cnt))
                    {
                        // The parameter carries the device's unique number, which the join
                        // resolves to its id_device.
                        cmd.Parameters.AddWithValue("@uniqueKey", deviceKey);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                list.Add(new DevicObjectChannelInfo
                                {
                                    Channel = reader.GetInt32(2),
                                    ObjectId = reader.GetInt32(1),
                                    DeviceId = reader.GetUInt32(0)
                                });
                            }
                        }
                    }
                    return list;
                }
            }
            catch
            {
                return new DevicObjectChannelInfo[] { };
            }
        }

        /// <summary>
        /// Lists the stand-alone bindings of one device unique key and object id. Nothing is caught
        /// here, so connection and query errors reach the caller. DeviceUniqueKey is copied from
        /// the argument instead of being read from the row, and RuleId and ExternalRuleId keep
        /// their default values when the column is NULL.
        /// </summary>
        public static List<StandAloneBinding> GetStandAlones(uint deviceKey, uint objectId)
        {
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                // select * is used, so columns are read by name and column order does not matter.
                using (var cmd = new MySqlCommand("select * from diag_stand_alone_expert_bindings where device_unique_key=@device and id_object=@object",cnt))
                {
                    cmd.Parameters.AddWithValue("@device", deviceKey);
                    cmd.Parameters.AddWithValue("@object", objectId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        var result = new List<StandAloneBinding>();
                        while (reader.Read())
                        {
                            var binding = new StandAloneBinding
                            {
                                Id = reader.GetUInt32("id"),
                                DeviceUniqueKey = deviceKey
                            };
                            if (!reader.IsNull("id_rule"))
                            {
                                binding.RuleId = reader.GetUInt32("id_rule");
                            }
                            // HasColumn lets this run against a table whose select * result has no
                            // id_rule_external column. In that case ExternalRuleId is simply left
                            // unset.
                            if (reader.HasColumn("id_rule_external") && !reader.IsNull("id_rule_external"))
                            {
                                binding.ExternalRuleId = reader.GetUInt32("id_rule_external");
                            }
                            result.Add(binding);
                        }
                        return result;
                    }
                        
                }

            }
        }

        /// <summary>
        /// Loads every setting together with its parent binding's device, object and external rule
        /// id. The inner join drops settings whose binding no longer exists. A null
        /// id_rule_external is read as 0. A null in any other read column throws, because nothing
        /// is caught here.
        /// </summary>
        public static List<StandAloneSetting> GetStandAloneSettings()
        {
            // The list is created outside the connection scope and returned after the connection
            // is disposed, so only in-memory results leave the method.
            var list = new List<StandAloneSetting>();
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                // The settings table is joined on id_standalone = bindings.id. Its own columns
                // come from diag_stand_alone_expert_bindings_settings.*, which supplies
                // id_standalone, s_key, data_type and value.
                const string sqlText = @"SELECT diag_stand_alone_expert_bindings.id_rule_external, diag_stand_alone_expert_bindings.device_unique_key, diag_stand_alone_expert_bindings.id_object, diag_stand_alone_expert_bindings_settings.*  FROM diag_stand_alone_expert_bindings_settings INNER JOIN diag_stand_alone_expert_bindings  ON diag_stand_alone_expert_bindings_settings.id_standalone = diag_stand_alone_expert_bindings.id";
                using (var cmd = new MySqlCommand(sqlText,cnt))
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new StandAloneSetting
                            {
                                DeviceKey     = reader.GetUInt32("device_unique_key"),
                                ObjectId      = reader.GetUInt32("id_object"),
                                IdExternal    = reader.IsNull("id_rule_external") ? 0u : reader.GetUInt32("id_rule_external"),
                                IdStandAlone  = reader.GetUInt32("id_standalone"),
                                Key           = reader.GetString("s_key"),
                                DataType      = reader.GetInt32("data_type"),
                                Value         = reader.GetString("value")
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Deletes the single setting identified by binding id and key. If no row matches, zero
        /// rows are affected and no error is raised.
        /// </summary>
        public static void DeleteStandAloneSettings(uint idStandAlone,string key)
        {
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                const string sqlText = "delete from diag_stand_alone_expert_bindings_settings where id_standalone=@id_standalone and s_key=@s_key";
                using (var cmd = new MySqlCommand(sqlText, cnt))
                {
                    cmd.Parameters.AddWithValue("@id_standalone", idStandAlone);
                    cmd.Parameters.AddWithValue("@s_key", key);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes every setting of one binding, whatever its key. The binding row in
        /// diag_stand_alone_expert_bindings is left in place.
        /// </summary>
        public static void DeleteStandAloneSettings(uint idStandAlone)
        {
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                const string sqlText = "delete from diag_stand_alone_expert_bindings_settings where id_standalone=@id_standalone";
                using (var cmd = new MySqlCommand(sqlText, cnt))
                {
                    cmd.Parameters.AddWithValue("@id_standalone", idStandAlone);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Upserts each setting on one shared connection. An UPDATE keyed on (id_standalone, s_key)
        /// runs first, and an INSERT follows only when it reports no affected rows. Example: if (5,
        /// "limit") exists, one UPDATE runs; for a new (5, "gain"), the UPDATE affects 0 rows and
        /// the INSERT adds it. No transaction wraps the loop, so an exception stops the loop with
        /// earlier settings already written.
        /// </summary>
        public static void SetStandAloneSettings(List<StandAloneSetting> settings)
        {
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                foreach (var setting in settings)
                {
                    using (var cmd = new MySqlCommand("update diag_stand_alone_expert_bindings_settings set data_type=@data_type, value=@value  where id_standalone=@id_standalone and s_key=@s_key", cnt))
                    {
                        cmd.Parameters.AddWithValue("@id_standalone", setting.IdStandAlone);
                        cmd.Parameters.AddWithValue("@s_key", setting.Key);
                        cmd.Parameters.AddWithValue("@data_type", setting.DataType);
                        cmd.Parameters.AddWithValue("@value", setting.Value);
                        var u = cmd.ExecuteNonQuery();
                        // continue skips the INSERT for this setting. Leaving the using block this
                        // way still disposes the UPDATE command.
                        if (u > 0)
                        {
                            continue;
                        }
                    }
                    // Reached only when the UPDATE matched nothing, so the (id_standalone, s_key)
                    // pair is written once per call.
                    using (var cmd =
                        new MySqlCommand("insert into diag_stand_alone_expert_bindings_settings (id_standalone,s_key,data_type,value) values (@id_standalone,@s_key,@data_type,@value)", cnt))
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
        /// Deletes the rows of the given objects from diag_result and from diag_result_state. The
        /// ids are deduplicated and joined as text into an IN list; for example, [4, 7, 4] becomes
        /// "in (4, 7)". The two deletes share a connection but not a transaction, and exceptions
        /// reach the caller.
        /// </summary>
        public static void CleanupReportSndStatesByObjects(IEnumerable<uint> ids)
        {
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                var strInd = string.Join(@", ", ids.Distinct());
                using (var cmd = new MySqlCommand($@"delete from diag_result where id_object in ({strInd})", cnt))
                {
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = new MySqlCommand($@"delete from diag_result_state where id_object in ({strInd})", cnt))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

         /// <summary>
         /// Deletes from diag_result_state only, for the given device unique keys. The keys are
         /// deduplicated and inlined the same way as in CleanupReportSndStatesByObjects. Every
         /// exception is swallowed, so the caller gets no signal that nothing was deleted.
         /// </summary>
         public static void CleanupRsultStateByDevices(IEnumerable<uint> keys)
        {
            try
            {
                using (var cnt = new MySqlConnection(ConnectionString))
                {
                    cnt.Open();
                    var strInd = string.Join(@", ", keys.Distinct());
                    using (var cmd = new MySqlCommand($@"delete from diag_result_state where device_unique_key in ({strInd})", cnt))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch
            {
            }
        }
        
        public static uint InsertStandAloneWithExternalRule(uint externalRuleId, uint deviceKey, IEnumerable<uint> channels, uint objectId)
        {
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                using (var cmd = new MySqlCommand("insert into diag_stand_alone_expert_bindings (device_unique_key,id_object,id_rule_external) values (@device_unique_key,@id_object,@id_rule_external)", cnt))
                {
                    cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                    cmd.Parameters.AddWithValue("@id_object", objectId);
                    cmd.Parameters.AddWithValue("@id_rule_external", externalRuleId);
                    cmd.ExecuteNonQuery();
                    // LastInsertedId belongs to the INSERT just executed on this command, which is
                    // why it is read before the command is disposed.
                    return (uint) cmd.LastInsertedId;
                }
            }
        }

        /// <summary>
        /// Deletes the binding rows matching all three of device key, object and external rule id.
        /// Rows that differ in any one of them are kept.
        /// </summary>
        public static void DropStandAloneByExternalRule(uint externalRuleId, uint deviceKey, uint objectId)
        {
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                using (var cmd = new MySqlCommand("delete from diag_stand_alone_expert_bindings where device_unique_key=@device and id_object=@object and id_rule_external=@rule", cnt))
                {
                    cmd.Parameters.AddWithValue("@device", deviceKey);
                    cmd.Parameters.AddWithValue("@object", objectId);
                    cmd.Parameters.AddWithValue("@rule", externalRuleId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Deletes every binding of the device, whatever its object or rule.
        /// </summary>
        public static void DropStandAloneBydevice(uint deviceKey)
        {
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                using (var cmd = new MySqlCommand("delete from diag_stand_alone_expert_bindings where device_unique_key=@device", cnt))
                {
                    cmd.Parameters.AddWithValue("@device", deviceKey);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns the same (channel, s_name) pairs as GetChannelNames for a device unique number,
        /// with the join written in reverse order and columns read by name. Any exception returns
        /// an empty list.
        /// </summary>
        public static List<KeyValuePair<uint,string>> GetChannelsFromGroups(uint deviceKey)
        {
            try
            {
                var result = new List<KeyValuePair<uint, string>>();
                using (var cnt = new MySqlConnection(ConnectionString))
                {
                    cnt.Open();
                    using (var cmd = new MySqlCommand("SELECT dic_group.channel, dic_group.s_name FROM dat_device_group  INNER JOIN dic_group  ON dat_device_group.id_group = fn_getRootGroup(dic_group.id_group)  INNER JOIN dat_device ON dat_device_group.id_device = dat_device.id_device  WHERE (dat_device.unique_number=@key) AND (dic_group.channel IS NOT NULL)", cnt))
                    {
                        cmd.Parameters.AddWithValue("@key", deviceKey);
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                result.Add(new KeyValuePair<uint, string>(reader.GetUInt32("channel"), reader.GetString("s_name")));
                            }
                        }
                    }
                }
                return result;
            }
            catch
            {
                return new List<KeyValuePair<uint, string>>();
            }
        }

        /// <summary>
        /// Rebuilds a Report from stored results. Rows are grouped by id_object, and one query per
        /// object loads the elements of that object's results. The rows are then grouped by
        /// device_unique_key and expert_key, and each (object, device, expert) triple becomes one
        /// ReportPart. Nothing is caught here.
        /// </summary>
        public static Report LoadReport(List<uint> objectFilter)
        {
            var report = new Report();
            using (var reportTable = new DataTable())
            {
                using (var cnt = new MySqlConnection(ConnectionString))
                {
                    cnt.Open();
                    var sql = @"select * from diag_result";
                    // A null or empty filter loads all results. Otherwise the ids are deduplicated
                    // and inlined; for example, [3, 3, 9] appends " where id_object in (3, 9)".
                    if (objectFilter != null && objectFilter.Count > 0)
                    {
                        sql += $@" where id_object in ({string.Join(@", ", objectFilter.Distinct())})";
                    }
                    using (var cmd = new MySqlCommand(sql, cnt))
                    {
                        reportTable.Load(cmd);
                    }
                    // Grouping works on the rows already held in reportTable, so the connection is
                    // free for the per-object element queries inside the loop.
                    foreach (var sourceGroup in reportTable.Rows.OfType<DataRow>().GroupBy(i => i.GetCellAs<uint>("id_object")))
                    {
                        // Example: if object 8 has result rows 10, 11 and 12, one query fetches
                        // every diag_result_report row whose id_result is in (10, 11, 12). Those
                        // rows are split among the device and expert groups below.
                        using (var cmd = new MySqlCommand($@"select * from diag_result_report where id_result in ({string.Join(@", ", sourceGroup.Select(o => o.GetCellAs<uint>("id_result")).Distinct())})", cnt))
                        {
                            using (var partTable = new DataTable())
                            {
                                partTable.Load(cmd);
                                foreach (var deviceGroup in sourceGroup.GroupBy(i => i.GetCellAs<uint>("device_unique_key")))
                                {
                                    foreach (var expertGroup in deviceGroup.GroupBy(i => i.GetCellAs<int>("expert_key")))
                                    {
                                        // LINQ GroupBy yields no empty groups, so element is a
                                        // row. Its savetime and state stand for the whole group,
                                        // even when other rows in the group differ.
                                        var element = expertGroup.FirstOrDefault();
                                        if (element != null)
                                        {
                                            var reportPart = new ReportPart
                                            {
                                                ObjectId = sourceGroup.Key,
                                                DeviceKey = deviceGroup.Key,
                                                RuleKey = expertGroup.Key,
                                                SaveTime = element.GetCellAs<DateTime>("savetime"),
                                                Severity = (Severity)element.GetCellAs<int>("state")
                                            };
                                            // An element joins this part when its id_result
                                            // belongs to any row of the expert group. Example: if
                                            // the group holds results 10 and 12 and partTable
                                            // holds 10, 11 and 12, rows 10 and 12 are attached,
                                            // and 11 goes to another group. The whole partTable is
                                            // scanned once per expert group.
                                            foreach (var row in partTable.Rows.OfType<DataRow>().Where(c => expertGroup.Any(g => g.GetCellAs<uint>("id_result") == c.GetCellAs<uint>("id_result"))))
                                            {
                                                var list = reportPart.Elements;
                                                // Only t_col and t_row are checked for NULL and
                                                // become a null Column or Row. Owner points the
                                                // element back at its part.
                                                var report_element = new ReportElement(row.GetCellAs<string>("s_text"), (ReportElementType)row.GetCellAs<int>("element_type"))
                                                {
                                                    FontColor = row.GetCellAs<string>("font_color"),
                                                    FontSize = row.GetCellAs<int>("font_size"),
                                                    WidthIndex = row.GetCellAs<float>("width_index"),
                                                    Owner = reportPart,
                                                    ResultId = row.GetCellAs<uint>("id_result"),
                                                    Column = row.IsNull("t_col") ? (int?)null : row.GetCellAs<int>("t_col"),
                                                    Row = row.IsNull("t_row") ? (int?)null : row.GetCellAs<int>("t_row"),
                                                    Order = row.GetCellAs<int>("out_order")
                                                };
                                                // Elements are appended in partTable row order.
                                                // out_order is only stored in Order and is not used
                                                // for sorting here.
                                                list.Add(report_element);
                                            }
                                            report.Parts.Add(reportPart);
                                        }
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
        /// Empties diag_result and diag_result_state with two separate statements and no
        /// transaction, so a failure in the second leaves the first already applied.
        /// </summary>
        public static void DropReport()
        {
            using (var cnt = new MySqlConnection(ConnectionString))
            {
                cnt.Open();
                using (var cmd = new MySqlCommand("delete from diag_result", cnt))
                {
                    cmd.ExecuteNonQuery();
                }
                using (var cmd = new MySqlCommand("delete from diag_result_state", cnt))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// For one device, deletes the report elements of every result not listed in
        /// insertedResults and resets those results to state 0 with savetime set to time; the
        /// result rows themselves stay. Example: with deviceKey 42 and [7, 9], the filter is "AND
        /// id_result NOT IN (7, 9)". With an empty list there is no filter and every result of the
        /// device is cleared. Exceptions are swallowed.
        /// </summary>
        public static void CleanupReportResults(uint deviceKey, List<uint> insertedResults,DateTime time)
        {
            try
            {
                var filterIds = string.Empty;
                if (insertedResults.Count > 0)
                {
                    filterIds = $@"AND id_result NOT IN ({string.Join(@", ", insertedResults)})"; 
                }
                // {0} receives the same filterIds in both statements, so the elements deleted and
                // the results reset cover the same set of id_result values.
                const string reportCleanup = "DELETE FROM diag_result_report WHERE id_result IN (SELECT id_result FROM diag_result WHERE device_unique_key=@device_unique_key {0})"; ;
                const string resultCleanup = "update diag_result SET state=0,savetime=@savetime WHERE device_unique_key=@device_unique_key {0}";
                using (var cnt = new MySqlConnection(ConnectionString))
                {
                    cnt.Open();

                    // string.Format only inlines the id list. The device key stays a parameter.
                    using (var cmd = new MySqlCommand(string.Format(reportCleanup, filterIds), cnt))
                    {
                        cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        cmd.ExecuteNonQuery();
                    }
                    using (var cmd = new MySqlCommand(string.Format(resultCleanup, filterIds), cnt))
                    {
                        cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                        cmd.Parameters.AddWithValue("@savetime", time);
                        cmd.ExecuteNonQuery();
                    }
                }
            }catch
            {
            }
        }

        /// <summary>
        /// Upserts one diag_result row, replaces its report elements and returns its id. If a
        /// matching row exists it is overwritten with every given value; otherwise a new row is
        /// inserted. SaveReport then writes the elements on the same open connection. Any exception
        /// returns 0.
        /// </summary>
        public static uint InsertReport(DateTime savetime, int state, Report report, int? deviceKey,
            int? bindingId, double alarmFactor, int ruleType, uint objectId)
        {
            try
            {
                using (var cnt = new MySqlConnection(ConnectionString))
                {
                    cnt.Open();
                    long? resultId = null;
                    // AND binds tighter than OR, so the query picks the highest id_result matching
                    // either (no device, this binding, this expert) or (this device, no binding,
                    // this expert, this object). A null bindingId makes id_binding = NULL, which
                    // is never true, so only the device branch can match; a null deviceKey does
                    // the same to the other branch.
                    using (var cmd = new MySqlCommand(@"SELECT        MAX(id_result) AS maxResult
FROM            diag_result
WHERE        (device_unique_key IS NULL) AND (id_binding = @binding) AND (expert_key = @expert) OR
                         (device_unique_key = @device) AND (id_binding IS NULL) AND (expert_key = @expert) AND (id_object = @id_object)", cnt))
                    {
                        cmd.Parameters.AddWithValue("@binding", bindingId);
                        cmd.Parameters.AddWithValue("@expert", ruleType);
                        cmd.Parameters.AddWithValue("@device", deviceKey);
                        cmd.Parameters.AddWithValue("@id_object", (int) objectId);
                        var tmp = cmd.ExecuteScalar();
                        // MAX over no rows returns NULL, which arrives as DBNull. resultId then
                        // stays null and the INSERT branch runs.
                        if (tmp != DBNull.Value && tmp is IConvertible)
                        {
                            resultId = Convert.ToInt64(tmp);
                        }
                    }
                    if (resultId != null)
                    {
                        // Every column is rewritten, so the same key with a new state or alarm
                        // factor replaces the earlier values rather than adding a row.
                        using (var cmd = new MySqlCommand(@"UPDATE       diag_result
SET                id_binding = @id_binding, device_unique_key = @device_unique_key, savetime = @savetime, state = @state, alarm_factor = @factor, expert_key = @expert,
                         id_object = @object_id
WHERE        (id_result = @Original_id_result)", cnt))
                        {
                            cmd.Parameters.AddWithValue("@id_binding", bindingId);
                            cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                            cmd.Parameters.AddWithValue("@savetime", savetime);
                            cmd.Parameters.AddWithValue("@state", state);
                            cmd.Parameters.AddWithValue("@factor", (decimal) alarmFactor);
                            cmd.Parameters.AddWithValue("@expert", ruleType);
                            cmd.Parameters.AddWithValue("@object_id", (int) objectId);
                            cmd.Parameters.AddWithValue("@Original_id_result", Convert.ToInt32(resultId));
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        using (var cmd = new MySqlCommand(
                            "INSERT INTO diag_result (id_binding, device_unique_key, savetime, state, alarm_factor, expert_key, id_object) VALUES (@id_binding, @device_unique_key, @savetime, @state, @factor, @expert, @id_object);",
                            cnt))
                        {
                            cmd.Parameters.AddWithValue("@id_binding", bindingId);
                            cmd.Parameters.AddWithValue("@device_unique_key", deviceKey);
                            cmd.Parameters.AddWithValue("@savetime", savetime);
                            cmd.Parameters.AddWithValue("@state", state);
                            cmd.Parameters.AddWithValue("@factor", (decimal) alarmFactor);
                            cmd.Parameters.AddWithValue("@expert", ruleType);
                            cmd.Parameters.AddWithValue("@id_object", (int) objectId);
                            cmd.ExecuteNonQuery();
                            resultId = cmd.LastInsertedId;
                        }
                    }

                    // SaveReport receives the boxed long resultId and converts it itself. Its
                    // exceptions are caught by this method's catch and also turn into 0.
                    SaveReport(report, resultId, cnt);
                    return Convert.ToUInt32(resultId);
                }

            }
            catch 
            {
                return 0;
            }
        }

        /// <summary>
        /// Replaces all report elements of result id on the caller's open connection, which it does
        /// not open or dispose. The existing rows are deleted first, then one row is inserted per
        /// element of every part, in part order. id goes through Convert.ToInt32, so it must be a
        /// numeric value that fits an int. Without a transaction, a failed insert leaves the old
        /// elements deleted and only some new ones written.
        /// </summary>
        public static void SaveReport(Report report, object id, MySqlConnection connection)
        {
            using (var cmd2 = new MySqlCommand(@"DELETE FROM diag_result_report WHERE (id_result = @result)", connection))
            {
                cmd2.Parameters.AddWithValue("@result", Convert.ToInt32(id));
                cmd2.ExecuteNonQuery();
            }
            // SelectMany flattens the parts, so every element is stored under the single id,
            // whichever part it came from.
            foreach (var reportElement in report.Parts.SelectMany(p => p.Elements))
            {
                using (var cmd = new MySqlCommand(
                    @"INSERT INTO diag_result_report
                         (id_result, out_order, s_text, t_row, t_col, element_type, width_index, font_size, font_color)
VALUES        (@resultId, @order, @text, @row, @col, @type, @width, @fontSize, @fontColor)", connection))
                {
                    cmd.Parameters.AddWithValue("@resultId", Convert.ToInt32(id));
                    cmd.Parameters.AddWithValue("@order", reportElement.Order);
                    // A null Text is stored as an empty string. The other values are passed to
                    // AddWithValue unchanged.
                    cmd.Parameters.AddWithValue("@text", reportElement.Text ?? String.Empty);
                    cmd.Parameters.AddWithValue("@row", reportElement.Row);
                    cmd.Parameters.AddWithValue("@col", reportElement.Column);
                    cmd.Parameters.AddWithValue("@type", reportElement.Type);
                    cmd.Parameters.AddWithValue("@width", (decimal) reportElement.WidthIndex);
                    cmd.Parameters.AddWithValue("@fontSize", reportElement.FontSize);
                    cmd.Parameters.AddWithValue("@fontColor", reportElement.FontColor);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }

}
