/*
 * Answers expert analysis requests using settings kept in the server's data source.
 * GetNewStoragePdExpertSettings resolves a device id to its unique number and equipment type,
 * remembered in a static map. It then fetches settings through a memory cache whose loader,
 * LoadPdExpertSettings, deserializes the stored binary settings, marks triple-shift channels from
 * per-channel group settings and adds phase names read from MySQL. Both GetResultDescription
 * overloads run PdExpert with those settings and reduce the descriptions to one per domain;
 * exceptions are turned into an empty sequence.
 */
using JalvaRel.CommonObjects;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using JalvaRel.Server.DB;
using MySql.Data.MySqlClient;
using netExtensionLib.net4.Cache;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JalvaRel.Server.Diagnostic.Tools
{
    public class PdExpertDBResultProvider : IPdExpertResultProvider
    {
        #region const
        public const int MAXCHANNELS = 45;
        const string SHIFT_KEY = "PDEXPERT_USE3PHASE";
        #endregion

        readonly MemoryCacheManader cache = new MemoryCacheManader(128, 20, 30);

        class SettingsCache
        {            
            public PdExpertSettings Settings { get; set; }
            public List<uint> Channels { get; set; }
        }

        /// <summary>
        /// Analyses the whole device. result stays null when settings are missing or the analysis
        /// throws. force120Shift is not read here: triple shift comes from the stored channel
        /// settings.
        /// </summary>
        public IEnumerable<ResultDescription> GetResultDescription(IPdDevice<IComplexPulse> all, long deviceId, ProcessingMode mode, out PdExpertResult result, bool force120Shift, bool useFilters)
        {
            result = null;
            try
            {
                var settings = this.GetNewStoragePdExpertSettings(deviceId);
                if (settings != null)
                {


                    List<ResultDescription> list = new List<ResultDescription>();

                    PdExpert.PdExpert expert = new PdExpert.PdExpert() { Mode = mode, UseFilters = useFilters };
                    result = expert.Analize(all, settings);
                    {
                        if (result != null)
                            list.AddRange(result.GetResultDescription(true));
                    }
                    // The reduced sequence is produced lazily, so the grouping runs when the
                    // caller enumerates it, outside this try block.
                    return GetOneDescriptionByDomain(list);
                }
                else
                    return new ResultDescription[] { };
            }
            catch { return new ResultDescription[] { }; }

        }

        /// <summary>
        /// Groups descriptions by Domain and yields, for each domain, the description whose defect
        /// has the highest Severity. Example: a domain with a Normal and a High description yields
        /// only the High one; a tie keeps whichever came first in the input.
        /// </summary>
        private static IEnumerable<ResultDescription> GetOneDescriptionByDomain(IEnumerable<ResultDescription> all)
        {
            foreach (var domaindescrs in all.GroupBy(i => i.Domain))
                yield return domaindescrs.OrderByDescending(i => i.Defect.Severity).FirstOrDefault();
        }


        /// <summary>
        /// Reads the device owner's EQUIPMENT_TYPE setting as an integer and casts it to the enum.
        /// A null device, a missing setting or any exception, such as an unparsable value, gives
        /// Undefined.
        /// </summary>
        private GeneralEquipmentType GetEquipmentType(Device device)
        {
            try
            {
                if (device != null)
                {
                    var eqSetting = device.Owner.Settings.FirstOrDefault(s => s.Key == "EQUIPMENT_TYPE");
                    if (eqSetting != null)
                        return (GeneralEquipmentType)Convert.ToInt32(eqSetting.Value);
                }
                return GeneralEquipmentType.Undefined;
            }
            catch { return GeneralEquipmentType.Undefined; }
        }

        /// <summary>
        /// Builds fresh settings for the cache. It returns null when the SUBSYSTEMSETTINGS hash is
        /// empty or when no PDEXPERTSETTINGS data is stored.
        /// </summary>
        private PdExpertSettings LoadPdExpertSettings(long deviceUniqueKey, GeneralEquipmentType equipmentType)
        {            
            if (string.IsNullOrEmpty(DataSourceAdapter.Current.GetStoredDataSHA1("SUBSYSTEMSETTINGS")))
                return null;
            var storedData = DataSourceAdapter.Current.GetStoredData("PDEXPERTSETTINGS");
            if (storedData != null)
            {
                var settings = PdExpertSettings.LoadBinary(storedData.Data);
                settings.CurrentEquipmentType = equipmentType;
                var settingList = JalvaRel.Server.DB.SqlCommands.GetGroupChannelSettings(deviceUniqueKey);
                foreach (var s in settingList)
                {
                    int value;
                    // A channel is marked for triple shift only when its setting is present and
                    // greater than zero.
                    if (s.GetValue(SHIFT_KEY, out value))
                        if (value > 0)
                            settings.TripeShiftChannels.Add(s.Channel);
                }
                // Errors while adding phase names are swallowed, so the settings are still
                // returned, only without those names.
                this.AddPhaseNames(deviceUniqueKey, settings);
                return settings;
            }
            return null;
        }

        /// <summary>
        /// Fills PhaseNames for phases A, B and C from this device's rows keyed PH_A, PH_B and
        /// PH_C. It runs only when the current adapter implements IAdapterConnection.
        /// </summary>
        private void AddPhaseNames(long deviceUniqueKey, PdExpertSettings settings)
        {
            try
            {
                if (DataSourceAdapter.Current is IAdapterConnection)
                {                    
                    using (MySqlConnection conn = new MySqlConnection((DataSourceAdapter.Current as IAdapterConnection).ConnectionSettings))
                    {
                        conn.Open();
                        using (MySqlCommand cmd = new MySqlCommand(
"SELECT  s_key,  value"
+ " FROM diag_stand_alone_expert_bindings_settings"
+ "  INNER JOIN diag_stand_alone_expert_bindings"
+ "    ON diag_stand_alone_expert_bindings_settings.id_standalone = diag_stand_alone_expert_bindings.id"
+ "  WHERE diag_stand_alone_expert_bindings.id_rule_external=2 AND diag_stand_alone_expert_bindings_settings.s_key LIKE 'PH_%' AND device_unique_key=@deviceKey and diag_stand_alone_expert_bindings_settings.value is not null", conn))
                        {
                            cmd.Parameters.AddWithValue("@deviceKey", deviceUniqueKey);
                            using (MySqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    var val = r.GetString("value");
                                    // Empty values and keys other than the three phases are
                                    // ignored. When a phase has several rows, the first one read
                                    // is kept, because existing keys are never replaced.
                                    if (!string.IsNullOrEmpty(val))
                                    {
                                        switch (r.GetString("s_key"))
                                        {
                                            case "PH_A":
                                                if (!settings.PhaseNames.ContainsKey(ChannelPhase.A))
                                                    settings.PhaseNames.Add(ChannelPhase.A, val);
                                                break;
                                            case "PH_B":
                                                if (!settings.PhaseNames.ContainsKey(ChannelPhase.B))
                                                    settings.PhaseNames.Add(ChannelPhase.B, val);
                                                break;
                                            case "PH_C":
                                                if (!settings.PhaseNames.ContainsKey(ChannelPhase.C))
                                                    settings.PhaseNames.Add(ChannelPhase.C, val);
                                                break;
                                        }
                                    }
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
        /// Static, so every provider instance shares it for the life of the process. It maps a
        /// device id to the device's unique number and equipment type. Entries are added only for
        /// devices that were found and are never refreshed.
        /// </summary>
        static readonly ConcurrentDictionary<long, KeyValuePair<long, GeneralEquipmentType>> deviceAddressMap = new ConcurrentDictionary<long, KeyValuePair<long, GeneralEquipmentType>>();

        public PdExpertSettings GetNewStoragePdExpertSettings(long deviceId)
        {
            try
            {
                KeyValuePair<long, GeneralEquipmentType> deviceInfo;
                // When the device is not found, deviceInfo keeps its default, so the cache key is
                // built from a zero unique number and the enum's default value.
                if (!deviceAddressMap.TryGetValue(deviceId, out deviceInfo))
                {
                    var device = DataSourceAdapter.Current.GetRootObjects().GetDeviceById(deviceId);
                    if (device != null)
                    {
                        deviceInfo = new KeyValuePair<long, GeneralEquipmentType>(device.DeviceUniqueNumber, GetEquipmentType(device));
                        deviceAddressMap.TryAdd(deviceId, deviceInfo);
                    }
                }
                // Settings are cached per unique number and equipment type with a ten-minute span,
                // and LoadPdExpertSettings is passed as the loader; it may return null.
                return cache.GetOrAddGet<PdExpertSettings>($"NEW_STORAGE_PD_EXPERT_SETTINGS_{deviceInfo.Key}_{deviceInfo.Value}", TimeSpan.FromMinutes(10), true, () => this.LoadPdExpertSettings(deviceInfo.Key, deviceInfo.Value));
            }
            catch { return null; }
        }


        /// <summary>
        /// Analyses one channel: builds a PDDomain from that channel's data and the filtered
        /// pulses, runs the expert with the channel's triple-shift flag, and wraps the domain in a
        /// new PdExpertResult. Returns null when settings are missing, but an empty sequence when
        /// an exception is thrown.
        /// </summary>
        public IEnumerable<ResultDescription> GetResultDescription(IPdDevice<IComplexPulse> all, IEnumerable<IComplexPulse> filtered, long deviceId, int channel, bool useFilters, out PdExpertResult result, bool force120Shift)
        {
            result = null;
            try
            {
                var settings = this.GetNewStoragePdExpertSettings(deviceId);
                {
                    if (settings != null)
                    {


                        PdExpert.PdExpert expert = new PdExpert.PdExpert() { UseFilters = useFilters };
                        PDDomain gr = new PDDomain(channel, all.FirstOrDefault(c => c.Number == channel), filtered);
                        gr.DefectDescription.AddRange(expert.Analize(gr, settings, settings.TripeShiftChannels.Contains((uint)channel), ExpertUsage.All));
                        result = new PdExpertResult(settings);
                        result.AddDomain(channel, gr);
                        // The flag here comes from the ShowFilteredOnly application setting,
                        // whereas the whole-device overload always passes true.
                        return GetOneDescriptionByDomain(result.GetResultDescription(Properties.Settings.Default.ShowFilteredOnly));
                    }
                    else
                        return null;
                }
            }
            catch { return new ResultDescription[] { }; }

        }

        public PdExpertSettings GetSettings(long deviceId)
        {
            return this.GetNewStoragePdExpertSettings(deviceId);
        }
    }
}
