/*
 * Answers the expert kernel's data requests for devices and objects from the server database. It
 * goes through DatabaseProtol when a device has a link and caches most answers in one
 * MemoryCacheManader. PD data, history and thresholds are cached for seconds to minutes under keys
 * built from the request arguments. Expert settings combine stored binary settings, or a copy of
 * the forced ones, with the object's equipment type and per-channel shift flags. Rendering goes to
 * an optional RenderInterface, and Dispose flushes and disposes the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;
using Jalvarel.Expert.Kernel;
using JalvaRel.PdExpert;
using netExtensionLib.Xml;
using JalvaRel.Server.DB;
using netExtensionLib.net4.Cache;

namespace JalvaRel.Server.ExpertKernelInterop
{
    public sealed class PrivilixServerDataAdapter : ISubsysyemDataAdapter, IDisposable
    {
        /// <summary>
        /// Group channel setting whose positive value puts that channel into TripeShiftChannels.
        /// </summary>
        private const string SHIFT_KEY = "PDEXPERT_USE3PHASE";

        private readonly MemoryCacheManader _cacheManager = new MemoryCacheManader(128, 15, 20);

        #region cache

        public MemoryCacheManader CacheManager
        {
            get{return _cacheManager;}
        }

        public void ClearCache() { _cacheManager.Flush(); }

        #endregion

        public FullPdInfo GetFullPdInfo(CallerInfo info, TimeSpan timespan)
        {
            // Cached for 20 seconds per device key, time and span, so repeated calls within that
            // window reuse one result; any failure yields null.
            return _cacheManager.GetOrAddGet(string.Format("PD{0}_{1}_{2}", info.DeviceUniqueKey, info.Time, timespan), TimeSpan.FromSeconds(20),
                false, () =>
                {
                    try
                    {
                        LinkDevice link;
                        // Linked devices are answered by DatabaseProtol and skip the SQL path
                        // below.
                        if (DatabaseProtol.GetLink(info.DeviceUniqueKey, out link))
                        {
                            return DatabaseProtol.GetFullPdInfo(info, timespan, link);
                        }

                        // Reads range blocks of the listed types for the span at info.Time.
                        var rangeblocks = SqlCommands.GetRangeDataBlocks(info.DeviceUniqueKey, info.Time, DefaultHandlers.Items.SetupNeeded(info.DeviceType), timespan, 0, 1, 3, 4);
                        // Without any block of type 0 or 3 the result is null.
                        if (rangeblocks == null || rangeblocks.Items.Count == 0 || rangeblocks.Items.SelectMany(b => b.Blocks).Any(b => b.Type == 0 || b.Type == 3) == false)
                        {
                            return null;
                        }
                        var result = new FullPdInfo { HasPdBlocks = rangeblocks.HasPdBlocks };
                        // DALNORIO devices always report PD blocks, even when the range flag says
                        // otherwise.
                        if (result.HasPdBlocks == false && info.DeviceType == "DALNORIO") result.HasPdBlocks = true;
                        IO.F73.F73Block setupBlock;
                        IO.F73.F73Block channelBlocK;
                        // Setup info and joined pulse data both come from the same block set,
                        // which is kept as Source.
                        result.SetupInfo = rangeblocks.GetPdSetupInfo(info.DeviceType, out setupBlock, out channelBlocK);
                        result.PulseInfo = rangeblocks.GetJoinnedPdData(info.DeviceType, true);

                        result.Source = rangeblocks;

                        return result;
                    }
                    catch { return null; }
                });
        }

        private const string EQUIPMENT_TYPE_KEY = "EQUIPMENT_TYPE";

        /// <summary>
        /// When set, GetPdExpertSettings works from a copy of these settings instead of the stored
        /// ones, for every device.
        /// </summary>
        public PdExpertSettings ForcedPdExpertSettings { get; set; }
        
        /// <summary>
        /// Requests the settings before analysting.
        /// </summary>
        public PdExpertSettings GetPdExpertSettings(CallerInfo info)
        {
            GeneralEquipmentType equipmentType = GetEquipmentType(info);
            // Keyed by device and equipment type, so a changed EQUIPMENT_TYPE setting leads to a
            // different cache entry.
            string cachekey = string.Format("PD_EXPERT_SETTINGS_{0}_{1}", info.DeviceUniqueKey, equipmentType);
            if (ForcedPdExpertSettings != null)
            {
                // This uses its own key, apart from the load below. The string serialize/deserialize round
                // trip makes a separate copy, so PreparePdExpertSettings never changes
                // ForcedPdExpertSettings itself.
                return _cacheManager.GetOrAddGet("FORCED_" + cachekey, TimeSpan.FromMinutes(10), true, () =>
                {
                    var clone = ForcedPdExpertSettings.StringSerializeAs().StringDeserializeAs<PdExpertSettings>();
                    return PreparePdExpertSettings(info, clone, equipmentType);
                });
            }

            // Loaded settings are cached for ten minutes, so changes to the stored settings or the
            // channel shift flags show only after expiry.
            return _cacheManager.GetOrAddGet(cachekey, TimeSpan.FromMinutes(10), true, () => { return LoadPdExpertSettings(info, equipmentType); });
        }

        private PdExpertSettings LoadPdExpertSettings(CallerInfo info, GeneralEquipmentType equipmentType)
        {
            byte[] data = SqlCommands.GetStoredData("PDEXPERTSETTINGS");
            if (data != null)
            {
                var settings = PdExpertSettings.LoadBinary(data);
                if (settings != null) return PreparePdExpertSettings(info, settings, equipmentType);
            }

            // When nothing is stored or LoadBinary returns null, plain defaults are returned
            // without an equipment type or shift channels.
            return new PdExpertSettings { };
        }

        public string GetObjectSettings(CallerInfo info, string key)
        {
            try
            {
                // Cached for five minutes per key and object; exceptions yield null.
                return _cacheManager.GetOrAddGet(string.Format("GetObjectSettings{0}_{1}", key, info.ObjectId),
                    TimeSpan.FromMinutes(5),
                    true,
                    () => SqlCommands.GetObjectSettingByKey(info.ObjectId, key));
            }
            catch { return null; }
        }

        private GeneralEquipmentType GetEquipmentType(CallerInfo info)
        {
            try
            {
                return _cacheManager.GetOrAddGet(string.Format("GeneralEquipmentType_{0}_{1}", info.DeviceUniqueKey, info.ObjectId), TimeSpan.FromMinutes(10), true, () =>
                {
                    string equipmentTypeString = SqlCommands.GetObjectSettingByKey(info.ObjectId, EQUIPMENT_TYPE_KEY);
                    // A stored numeric string is cast to GeneralEquipmentType and an empty or
                    // missing one gives NoDef; any exception reaching this method, such as one
                    // from a non-numeric value, also gives NoDef.
                    return string.IsNullOrEmpty(equipmentTypeString) == false
                        ? (GeneralEquipmentType)Convert.ToInt32(equipmentTypeString)
                        : GeneralEquipmentType.NoDef;
                });
            } catch { return GeneralEquipmentType.NoDef; }            
        }

        private static PdExpertSettings PreparePdExpertSettings(CallerInfo info, PdExpertSettings result, GeneralEquipmentType equipmentType)
        {
            // Changes the given instance and returns it; both callers pass a fresh clone or
            // freshly loaded settings.
            result.CurrentEquipmentType = equipmentType;
            foreach (var channel in SqlCommands.GetGroupChannelSettings(info.DeviceUniqueKey))
            {
                int shift;
                // Channels without the setting, or with zero or a negative value, are left out.
                if (channel.GetValue(SHIFT_KEY, out shift))
                {
                    if (shift > 0)
                    {
                        result.TripeShiftChannels.Add(channel.Channel);
                    }
                }
            }
            return result;
        }

        #region History

        public List<ISignalValue> GetHistory(ushort address, uint deviceKey, DateTime from, DateTime to)
        {
            try
            {
                // Cached for 20 seconds per address, device and time range; a failure yields null.
                return _cacheManager.GetOrAddGet(string.Format("H{0}_{1}_{2}_{3}", address, deviceKey, from, to), TimeSpan.FromSeconds(20), false, () =>
                {
                    try
                    {
                        LinkDevice link;
                        // Linked devices read history through DatabaseProtol, others from SQL with
                        // the values passed through unchanged.
                        return DatabaseProtol.GetLink(deviceKey, out link) ?
                            DatabaseProtol.GetHistory(link, address, from, to)
                            : SqlCommands.GetHistoryAs(address, deviceKey, from, to, v => v);
                    }
                    catch { return null; }
                });
            }
            catch { return null; }
        }


        public List<GroupChanelSettings> GetGroupChannelSettings(uint deviceUniqueKey)
        {
            // Uncached, unlike most lookups in this class.
            return SqlCommands.GetGroupChannelSettings(deviceUniqueKey);
        }

        public ISignalValue GetClosestValue(uint deviceKey, int address, DateTime time)
        {
            return SqlCommands.GetClosestValue(deviceKey, address, time);
        }

        public ISignalValue GetLastValue(uint deviceKey, int address)
        {
            string stage;
            return SqlCommands.GetLastValue((int)deviceKey, address, out stage);
        }

        public List<Tuple<int, double>> GetThresholds(uint deviceKey, int address)
        {
            try
            {
                return _cacheManager.GetOrAddGet(string.Format("THRESHOLDS{0}_{1}", deviceKey, address), TimeSpan.FromMinutes(5), false, () =>
                {
                    // A failing query gives null, which is not cached; callers still get an
                    // empty list below.
                    try
                    {
                        return SqlCommands.GetSetpoints(deviceKey, address);
                    }
                    catch { return null; }
                }) ?? new List<Tuple<int, double>>();

            }
            catch
            {
                return new List<Tuple<int, double>>();
            }
        }

        public double GetHighestThreshold(uint deviceKey, int address)
        {
            try
            {
                // Picks the threshold with the largest first item and returns its second item;
                // with no thresholds it returns Double.MaxValue, which no finite value exceeds.
                var item = GetThresholds(deviceKey, address).OrderByDescending(t => t.Item1).FirstOrDefault();
                if (item != null) return item.Item2;
                return Double.MaxValue;
            } catch { return Double.MaxValue; }
        }

        public IEnumerable<KeyValuePair<uint, string>> GetChannelNames(uint deviceUniqueKey)
        {
            return _cacheManager.GetOrAddGet(string.Format("CHANNELNAMES{0}", deviceUniqueKey), TimeSpan.FromMinutes(5), false, () =>
            {
                // ToArray stores a materialized array in the cache instead of a deferred query.
                return (Diagnostic.SqlCommands.GetChannelNames(deviceUniqueKey).ToArray());
            });
        }

        public string LocationResultToBase64(JalvaRel.Data.Processing.MotorLocationResult result, double w, double h)
        {
            try
            {
                // Null when no RenderInterface is set or rendering throws.
                return RenderInterface != null ? RenderInterface.Rebder3DLocationRecult(result, w, h) : null;
            }
            catch { return null; }
        }

        public string PRPDToBase64(PDDomain pulses, double w, double h, Jalvarel.Expert.Kernel.PRPDSettings settings)
        {
            try
            {
                return RenderInterface != null ? RenderInterface.RebderPrpdBase64(pulses, w, h, settings) : null;
            }
            catch { return null; }
        }

        public IRenderInterface RenderInterface { get; set; }

        #endregion

        
        public List<ISignalValue> GetCustomVariableHistory(uint key_0, uint key_1, uint key_2, string key_string, DateTime from, DateTime to, bool throwError)
        {
            // Forwards to SQL without caching, passing throwError through.
            return SqlCommands.GetCustomVariableHistory(key_0, key_1, key_2, key_string, from, to, null, throwError);
        }

        public void SetCustomVariable(uint key_0, uint key_1, uint key_2, string key_string, float value, DateTime time, DateTime lifespan, bool singleValue)
        {
            SqlCommands.SetCustomVariable(key_0, key_1, key_2, key_string, value, time, lifespan, singleValue);
        }

        public List<ExpertStateLock> GetStateLocks(uint deviceKey, IEnumerable<uint> channels)
        {
            return SqlCommands.GetStateLocks(deviceKey, channels);
        }

        public int GetEventCountBySubsystem(uint deviceKey, int channel, int subsystemId, DateTime min, DateTime max)
        {
            return SqlCommands.GetDeviceEventCountBySubsystem(deviceKey, channel, subsystemId, min, max);
        }

        public void Dispose()
        {
            // Flushes the entries before disposing the cache; any error during this is swallowed.
            try { ClearCache(); CacheManager.Dispose(); }
            catch { }
        }
    }
}
