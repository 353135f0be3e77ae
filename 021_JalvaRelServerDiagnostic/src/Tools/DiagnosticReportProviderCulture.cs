/*
 * Builds a diagnostic report for a requested culture by reading each device's latest signal values
 * from MySQL and passing them to the expert kernel. PrepareReport takes the devices named in the
 * source report's parts and can add the other active devices of the same objects. For each device
 * it runs PrepareDataFlow and then ExpertKernelWrapper.Factory.ProcessFlow in parallel, and merges
 * the resulting parts into one report that LoadReport later returns. While it runs, the kernel's
 * shared subsystem state (forced culture, forced settings, caches) is switched to the request
 * culture and then restored. The AddAlarms overloads turn abnormal signal states into
 * ReportAlarmSignal entries, using the device's signals, channel mappings and setpoints.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using JalvaRel.Reporting;
using JalvaRel.Server.Diagnostic.Models.StandartModels;
using JalvaRel.Server.ExpertKernelInterop;
using Jalvarel.Expert.Kernel;
using JalvaRel.PdExpert;
using JalvaRel.Server.DB;
using MySql.Data.MySqlClient;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class DiagnosticReportProviderCulture : DiagnosticReportProvider
    {
        #region SELECT
        public const string SELECT =
        @"SELECT STRAIGHT_JOIN dat_item.addr,  dat_measures_1.id_item, dat_measures_1.savetime, dat_measures_1.value, dat_measures_1.state  FROM (SELECT by_time.m_time, by_time.id_item, dat_measures_1.id_measure  FROM (SELECT MAX(TMPM.savetime) AS m_time, TMPM.id_item FROM (SELECT id_item,savetime FROM dat_measures WHERE savetime<=@time AND savetime>DATE_SUB(@time,INTERVAL 30 DAY)) AS TMPM GROUP BY id_item) by_time INNER JOIN  dat_measures dat_measures_1 ON by_time.id_item = dat_measures_1.id_item AND by_time.m_time = dat_measures_1.savetime) Last INNER JOIN  dat_measures dat_measures_1 ON Last.id_measure = dat_measures_1.id_measure INNER JOIN  dat_item ON dat_measures_1.id_item = dat_item.id_item INNER JOIN  dat_device_group ON fn_getRootGroup(dat_item.id_group) = dat_device_group.id_group INNER JOIN  dat_device ON dat_device_group.id_device = dat_device.id_device WHERE  dat_device.id_device=@id_device";
        #endregion

        #region SELECT_ALL
        public const string SELECT_ALL = 
        @"SELECT  dat_measures_online.id_item,  dat_measures_online.savetime,  dat_measures_online.value,  dat_measures_online.state,  dat_item.addr  FROM dat_measures_online  INNER JOIN dat_item ON dat_measures_online.id_item = dat_item.id_item WHERE dat_measures_online.id_device=@id_device";
        #endregion

        #region public

        /// <summary>
        /// Adds an alarm for each entry of data, keyed by signal address, whose state is above
        /// zero, whose signal on device exists and allows messages, and whose state matches a
        /// usable setpoint type.
        /// </summary>
        public static void AddAlarms(Report report, Dictionary<long, ISignalValueAddress> data,Device device)
        {
            // Any exception stops the loop and is swallowed, so the report keeps whatever alarms
            // were added before it.
            try
            {
                var values = new List<KeyValuePair<long, ISignalValueAddress>>(data.Where(d=>d.Value.State > 0));
                // The device's channel mappings decide which object and channel an alarm is
                // attributed to.
                var channelInfo = new List<ObjectChannelInfo>(DataSourceAdapter.Current.GetObectChannelInfo(device.Id));
                var root = DataSourceAdapter.Current.GetRootObjects();
                foreach (var v in values)
                {
                    var signal = device.GetSignals().FirstOrDefault(s => s.Address == v.Key);
                    if(signal == null || !signal.CreateMessage)
                        continue;
                                            
                    // By default the alarm belongs to the device's owner object with channel 0. A
                    // signal whose owner has a channel, and which has a matching mapping for this
                    // device, moves to the mapped object and channel.
                    var objectId = device.Owner.Id;
                    uint channel = 0U;
                    if (signal.Owner.Channel.HasValue)
                    {
                        var chInfo = channelInfo.FirstOrDefault(i => i.DeviceId == device.Id && i.Channel == signal.Owner.Channel);
                        if (chInfo != null)
                        {
                            objectId = chInfo.ObjectId;
                            channel = chInfo.Channel;
                        }
                    }

                    // The state value also serves as the setpoint type, so state 2 selects the
                    // setpoint whose Type is 2, and that setpoint's Value becomes the threshold. A
                    // state with no such setpoint, or with an unusable one, produces no alarm.
                    var setpoint = signal.Setpoints.FirstOrDefault(s => s.Type == v.Value.State);
                    if (setpoint == null || !setpoint.CanUse)
                        continue;

                    var alarm = new ReportAlarmSignal
                    {
                        Channel = channel,
                        ObjectId = objectId,
                        SignalId = signal.Id,
                        DeviceId = device.Id,
                        Value = v.Value.Value,
                        State = v.Value.State,
                        Threshold = setpoint.Value,
                        Source = signal,
                    };
                    report.Alarms.Add(alarm);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Follows the same alarm rules as the other overload but reads the values itself: each
        /// device inside any object with this id, found through all root hierarchies, is queried at
        /// time for positive states only.
        /// </summary>
        public static void AddAlarms(Report report, long objectId, DateTime time, IAdapterConnection connectionSettings)
        {
            try
            {
                var devices = DataSourceAdapter.Current.GetRootObjects().SelectMany(r => r.GetInternalObjectWithDevices())
                    .Where(o => o.Id == objectId).SelectMany(o => o.GetInternalDevices()).ToArray();
                
                foreach (var device in devices)
                {
                    // With onlyAlarms true, rows are filtered in SQL and the online-table fill-in
                    // is skipped, so only dated measurements count.
                    var data = PrepareDataFlow(device,time,connectionSettings,true);
                    var channelInfo = DataSourceAdapter.Current.GetObectChannelInfo(device.Id);
                    foreach (var v in data.Where(i => i.Value.State > 0))
                    {
                        var signal = device.GetSignals().FirstOrDefault(s => s.Address == v.Key);
                        if(signal == null || !signal.CreateMessage)
                            continue;
                                            
                        var o_Id = device.Owner.Id;
                        uint channel = 0U;
                        if (signal.Owner.Channel.HasValue)
                        {
                            var chInfo = channelInfo.FirstOrDefault(i => i.DeviceId == device.Id && i.Channel == signal.Owner.Channel);
                            if (chInfo != null)
                            {
                                o_Id = chInfo.ObjectId;
                                channel = chInfo.Channel;
                            }
                        }

                        var setpoint = signal.Setpoints.FirstOrDefault(s => s.Type == v.Value.State);
                        if (setpoint == null || !setpoint.CanUse)
                            continue;

                        var alarm = new ReportAlarmSignal
                        {
                            Channel = channel,
                            ObjectId = o_Id,
                            SignalId = signal.Id,
                            DeviceId = device.Id,
                            Value = v.Value.Value,
                            State = v.Value.State,
                            Threshold = setpoint.Value,
                            Source = signal,
                        };
                        report.Alarms.Add(alarm);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the latest value per signal address for a device as of reportTime. It reads the
        /// dated measures query first, then fills signals still missing from the online table. The
        /// dictionary is empty when nothing was found.
        /// </summary>
        public static Dictionary<long, ISignalValueAddress> PrepareDataFlow(Device device, DateTime reportTime, IAdapterConnection connectionSettings, bool onlyAlarms = false)
        {
            var data = new Dictionary<long, ISignalValueAddress>();
            var signals = device.GetSignals().ToArray();
            using (var conn = new MySqlConnection(connectionSettings.ConnectionSettings))
            {
                conn.Open();
                string q1 = SELECT;
                    // The appended condition joins the WHERE clause at the end of SELECT.
                    if (onlyAlarms)
                        q1 += " and dat_measures_1.state>0";
                using (var cmd = new MySqlCommand(q1,conn))
                {
                    cmd.Parameters.AddWithValue("@id_device", device.Id);
                    cmd.Parameters.AddWithValue("@time", reportTime);
                    // Doubles the command's default timeout, since the nested query scans up to 30
                    // days of measurements.
                    cmd.CommandTimeout *= 2;

                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var addr = reader.GetUInt32("addr");
                            // Only the first row read for an address is kept; later rows with the
                            // same address are ignored.
                            if (!data.ContainsKey(addr))
                                data.Add(addr, new ReportFlowItem
                                {
                                    Address = addr,
                                    State = reader.GetInt32("state"),
                                    Time = reader.GetDateTime("savetime"),
                                    Value = reader.GetDouble("value"),
                                });
                        }
                    }
                }
                // The online table is consulted only when all states were read and the dated query
                // found some but not all signals; a device with no rows at all in the last 30 days
                // stays empty and is skipped by PrepareReport.
                if (!onlyAlarms && data.Count > 0 && data.Count < signals.Length)
                {
                    // Добавление отсутствующих данных из другой таблицы
                    var correctAddresses = data.Select(d => d.Value.Address).Distinct().ToArray();
                    // Missing signals are found by comparing their addresses with those already
                    // read, but the online query filters by id_item, so signal Ids are collected
                    // here.
                    var extressSignals = signals.Where(s => !correctAddresses.Contains((uint)s.Address)).Select(s => s.Id).Distinct();

                    if (extressSignals.Any())
                    {
                        var signalIds = extressSignals.ToArray();
                        // Builds one named parameter per id, so three ids give "@id_item0,
                        // @id_item1, @id_item2", and the values stay out of the SQL text.
                        var signalidsToString = string.Join(", ", signalIds.Select((id, index) => "@id_item" + index));
                        using (var cmd = new MySqlCommand($"{SELECT_ALL} and dat_measures_online.id_item in ({signalidsToString})", conn))
                        {
                            cmd.CommandTimeout *= 2;
                            cmd.Parameters.AddWithValue("@id_device", device.Id);
                            for (var index = 0; index < signalIds.Length; index++)
                                cmd.Parameters.AddWithValue("@id_item" + index, signalIds[index]);

                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    var addr = reader.GetUInt32("addr");
                                    // Rows from the online table never overwrite values already
                                    // taken from the dated query.
                                    if (!data.ContainsKey(addr))
                                        data.Add(addr, new ReportFlowItem
                                        {
                                            Address = addr,
                                            State = reader.GetInt32("state"),
                                            Time = reader.GetDateTime("savetime"),
                                            Value = reader.GetDouble("value"),
                                        });
                                }
                            }
                        }
                    }
                }
            }
            return data;
        }
        #endregion

        #region IReportProviderCulture

        /// <summary>
        /// Sets the thread culture and selects the settings entry in PrepareReport.
        /// </summary>
        public CultureInfo Culture { get; set; }

        /// <summary>
        /// The culture that the kernel expression collections are set back to after PrepareReport.
        /// </summary>
        public CultureInfo DefaultCulture { get; set; }

        /// <summary>
        /// Its parts list the devices and save times to rebuild; PrepareReport does nothing unless
        /// it is a Report.
        /// </summary>
        public IReport SourceReport { get; set; }

        /// <summary>
        /// This provider makes no culture-specific copies of itself, and
        /// GetReportProviderForCulture returns null to match.
        /// </summary>
        public override bool CanCreateForCulture => false;

        public override IReportProviderCulture GetReportProviderForCulture(CultureInfo defaultCulture, CultureInfo culrtre, IReport sourceReport)
        {
            return null;
        }
        #endregion

        /// <summary>
        /// Filled by PrepareReport and returned by LoadReport. It keeps its previous value, null at
        /// first, when PrepareReport returns before building a new report.
        /// </summary>
        Report _preparedReport;

        /// <summary>
        /// Copied onto each newly prepared report.
        /// </summary>
        internal bool IsDynamic { get; set; }

        /// <summary>
        /// When set, active devices of the report's objects that have no parts of their own are
        /// also read.
        /// </summary>
        internal bool AddDevices { get; set; }

        /// <summary>
        /// Rebuilds the source report for Culture from current database values and the kernel, and
        /// stores the result in _preparedReport.
        /// </summary>
        public override void PrepareReport(ReportDescriprion description)
        {
            // Set first so that culture-sensitive calls on this thread use the requested culture.
            Thread.CurrentThread.CurrentCulture = Culture;
            Thread.CurrentThread.CurrentUICulture = Culture;
            if (!(DataSourceAdapter.Current is IAdapterConnection connectionSettings) || SourceReport == null)
                return;
            SqlCommands.ConnectionString = connectionSettings.ConnectionSettings;
            SqlCommands.ConnectionString = connectionSettings.ConnectionSettings;
            var cult = Culture.TwoLetterISOLanguageName;
            // Settings are looked up per language first, so Culture de-DE gives
            // PDEXPERTSETTINGS_DE, with a fallback to plain PDEXPERTSETTINGS. Without either
            // entry, no report is prepared.
            var optionName = "PDEXPERTSETTINGS_" + cult.ToUpperInvariant();
            var storage = DataSourceAdapter.Current.GetStoredData(optionName) ?? DataSourceAdapter.Current.GetStoredData("PDEXPERTSETTINGS");
            if (storage == null)
                return;

            // The kernel subsystems are shared state. The previous forced culture is saved so the
            // finally block can restore it even after a throw or an early return.
            var oldForceUseCulture = ExpertKernelWrapper.Factory.Subsystems.ForceUseCulture;

            try
            {
                PdExpert.PdExpert.SetDefaultName();
                // Order matters here: the cache is cleared and the culture forced before
                // InitializeExpressions, so expressions are built for this language. The stored
                // settings then override the adapter's own until the finally block clears them.
                ExpertKernelWrapper.Factory.Subsystems.DataAdapter.ClearCache();
                ExpertKernelWrapper.Factory.Subsystems.ForceUseCulture = cult.ToLowerInvariant();
                ExpertKernelWrapper.Factory.Subsystems.InitializeExpressions();
                ExpertKernelWrapper.Factory.Subsystems.DataAdapter.ForcedPdExpertSettings = PdExpertSettings.LoadBinary(storage.Data);

                var report = SourceReport;
                if (!(report is Report source))
                    return;


                _preparedReport = new Report
                {
                    IsDynamic = IsDynamic,
                };
                // The parallel bodies add their results here concurrently, so a thread-safe bag is
                // used rather than a list.
                var bag = new ConcurrentBag<Tuple<KeyValuePair<long, DateTime>, Report>>();
                // Gives one entry per device key, holding the newest save time among its parts;
                // that time becomes the report time for the device's data.
                var devices =
                    source.Parts.GroupBy(p => p.DeviceKey)
                        .Select(g => new KeyValuePair<long, DateTime>(g.Key, g.Max(i => i.SaveTime))).ToList();
                if (AddDevices && devices.Any())
                {

                    // Added devices have no parts, so they are read at the newest save time among
                    // all listed devices.
                    var lastDate = devices.Max(t => t.Value);


                    foreach (var d in DataSourceAdapter.Current.GetRootObjects()
                        .SelectMany(r => r.GetInternalObjectWithDevices())
                        .Where(o => !o.IsBlank && source.Parts.Select(p => p.ObjectId).Contains(o.Id))
                        .SelectMany(o => o.Devices)
                        .Where(d => d.IsActive)
                    )
                    {
                        // A device already listed keeps its own time. Keys are compared with
                        // DeviceUniqueNumber, the same value later passed to LocateDevice.
                        if (!devices.Any(t => t.Key == d.DeviceUniqueNumber))
                        {
                            devices.Add(new KeyValuePair<long, DateTime>(d.DeviceUniqueNumber, lastDate));
                        }
                    }
                }


                Parallel.ForEach(devices, d =>
                {
                    // An exception for one device is swallowed, so the other devices still produce
                    // their parts.
                    try
                    {
                        // The culture is set again inside the body because it may run on a thread
                        // other than the one PrepareReport configured.
                        Thread.CurrentThread.CurrentCulture = Culture;
                        Thread.CurrentThread.CurrentUICulture = Culture;                        

                        var device = DataSourceAdapter.Current.LocateDevice(d.Key);
                        if (device == null)
                            return;
                        var data = PrepareDataFlow(device, d.Value, connectionSettings);
                        // Devices with no data are skipped and add no parts.
                        if (data.Count <= 0) return;
                        // Passes the values with the device's identity and report time to the
                        // kernel; a null result adds nothing.
                        var r = ExpertKernelWrapper.Factory.ProcessFlow(data.Values.ToList(),
                           new DeviceInfo()
                           {
                               Title = device.Name,
                               Id = device.Id,
                               UniqueId = device.DeviceUniqueNumber,
                               Type = device.Type,
                           },
                            d.Value, false, true);
                        if (r != null)
                            bag.Add(new Tuple<KeyValuePair<long, DateTime>, Report>(d, r));
                    }
                    catch { }
                });
                // The bag's order depends on which devices finished first, so parts are sorted by
                // device key and then object id to give a stable order.
                _preparedReport.Parts.AddRange(bag.SelectMany(i=>i.Item2.Parts).OrderBy(p=>p.DeviceKey).ThenBy(p=>p.ObjectId));
            }
            finally
            {
                // Undoes the shared kernel changes: restores the culture, drops the forced
                // settings, rebuilds the expressions and sets their collections to DefaultCulture.
                // It then clears the cache of values built under the request culture.
                ExpertKernelWrapper.Factory.Subsystems.ForceUseCulture = oldForceUseCulture;
                ExpertKernelWrapper.Factory.Subsystems.DataAdapter.ForcedPdExpertSettings = null;
                ExpertKernelWrapper.Factory.Subsystems.InitializeExpressions();
                if (ExpertKernelWrapper.Factory != null)
                {
                    foreach (ReportExpressionCollection rec in
                        ExpertKernelWrapper.Factory.Subsystems.Subsystems.Select(s => s.Expressions))
                    {
                        rec.Culture = DefaultCulture;
                    }
                }

                ExpertKernelWrapper.Factory.Subsystems.DataAdapter.ClearCache();
            }
        }

        /// <summary>
        /// Returns whatever the last PrepareReport produced; description is not used.
        /// </summary>
        public override IReport LoadReport(ReportDescriprion description)
        {
            return _preparedReport;
        }
    }
}
