using JalvaRel.Circuit;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using System;
using System.Collections.Generic;
using System.Linq;
using netExtensionLib.net4.Cache;
using JalvaRel.Server.DB;

namespace JalvaRel.Server.Location
{
    /// <summary>
    /// Single shared instance; the schematic list and the result cache are held per process, so all
    /// callers see the same loaded schematic.
    /// </summary>
    public class GisNoiseReductionModule
    {
        public static GisNoiseReductionModule Current { get; } = new GisNoiseReductionModule();

        private readonly object _lock = new object();

        /// <summary>
        /// Loaded once on first use and never refreshed; a failed load leaves it null so the next
        /// call tries again.
        /// </summary>
        private List<SavePackage> _items;

        private MemoryCacheManader _cache = new MemoryCacheManader(32, 20, 20);
        private MemoryCacheManader CacheManager { get => _cache; }

        /// <summary>
        /// Returns the schematic package that contains any device with this key, or null when none
        /// matches or loading throws.
        /// </summary>
        private SavePackage GetShematic(uint deviceUniqueKey)
        {
            lock (_lock)
                try
                {
                    if (_items == null)
                        _items = SqlCommands.LoadSchematic();
                    if (_items == null)
                        return null;
                    // Only the first package containing the key is used, even if the same device
                    // appears in several packages.
                    return _items.FirstOrDefault(i => i.Attachments.SelectMany(a => a.Devices).Any(d => d.D == deviceUniqueKey));
                }
                catch
                {
                    return null;
                }
        }

        /// <summary>
        /// Only channels of this device that carry coordinates are returned, so a device placed
        /// without coordinates yields an empty list and the caller stops.
        /// </summary>
        private List<DevId> GetChannels(uint deviceUniqueKey, SavePackage schematic)
        {
            lock (_lock)
                return schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.HasCoordinates && d.D == deviceUniqueKey).ToList();
        }

        /// <summary>
        /// Collects channels of other devices within the threshold of any channel of this device.
        /// actualDistance ends as the largest accepted distance, for example 1.5 and 3.2 under a
        /// threshold of 4 give 3.2.
        /// </summary>
        private List<DevId> GetDevicesNearby(uint deviceUniqueKey, double nearbyDistanceThreshold, List<DevId> channels, SavePackage schematic, out double actualDistance, bool needCoordinates)
        {
            lock (_lock)
            {
                actualDistance = 0;
                var result = new List<DevId>();

                if (needCoordinates)
                {
                    foreach (var channel in channels.Where(i => i.HasCoordinates))
                    {
                        foreach (var device in schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.HasCoordinates && d.D != deviceUniqueKey))
                        {
                            var distance = device.DistanceTo(channel);
                            // Strict comparison: a device exactly at the threshold distance is
                            // excluded.
                            if (distance < nearbyDistanceThreshold)
                            {
                                if (distance > actualDistance)
                                    actualDistance = distance;
                                // One entry per device and channel pair, even when it is near
                                // several of this device's channels.
                                if (!result.Any(s => s.D == device.D && s.C == device.C))
                                    result.Add(device);
                            }
                        }
                    }
                    return result;
                }
                else
                {
                    // Without the coordinate requirement, a pair missing coordinates counts as
                    // distance 0, so every such device is taken as nearby whenever the threshold
                    // is positive.
                    foreach (var channel in channels)
                    {
                        foreach (var device in schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.D != deviceUniqueKey))
                        {
                            var distance = 0.0;
                            if (channel.HasCoordinates && device.HasCoordinates)
                                distance = device.DistanceTo(channel);
                            if (distance < nearbyDistanceThreshold)
                            {
                                if (distance > actualDistance)
                                    actualDistance = distance;
                                if (!result.Any(s => s.D == device.D && s.C == device.C))
                                    result.Add(device);
                            }
                        }
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Loads one second of data blocks at the given time and caches the result for 20 seconds
        /// under the device key and tick count. Returns null when no block of type 0 or 3 is
        /// present or when loading throws.
        /// </summary>
        private FullPdInfo GetFullPdInfo(uint deviceUniqueKey, DateTime time, string deviceType)
        {
            return CacheManager.GetOrAddGet($@"{deviceUniqueKey}-{time.Ticks}",
                TimeSpan.FromSeconds(20), false, () =>
                {
                    try
                    {
                        var values = SqlCommands.GetRangeDataBlocks(deviceUniqueKey, time, DefaultHandlers.Items.SetupNeeded(deviceType), TimeSpan.FromSeconds(1),
                            new int[] { 0, 1, 3, 4 });
                        if (values == null || values.Items.Count == 0 || !values.Items.SelectMany(b => b.Blocks).Any(b => b.Type == 0 || b.Type == 3))
                            return null;
                        var result = new FullPdInfo();
                        result.HasPdBlocks = values.HasPdBlocks;
                        // DALNORIO data is always flagged as having PD blocks, even when the source
                        // reports none.
                        if (!result.HasPdBlocks && deviceType == "DALNORIO")
                        {
                            result.HasPdBlocks = true;
                        }                     
                        result.SetupInfo = values.GetPdSetupInfo(deviceType, out _, out _);
                        result.PulseInfo = values.GetJoinnedPdData(deviceType, true);
                        result.Source = values;
                        return result;
                    }
                    catch
                    {
                        return null;
                    }
                });
        }

        /// <summary>
        /// Returns null whenever the comparison cannot be made: no schematic, no located channels,
        /// no neighbours, no previous dataset, no accepted channel, or too few sensors.
        /// </summary>
        public GisNoiseReductionModuleResult GetChannelsToDiscard(uint deviceUniqueKey, string deviceType, DateTime currentDatasetTime, double maxMinGapThreshold, FullPdInfo currentDataset,
            int nearbyCountThreshold = 3, double nearbyDistanceThreshold = 4, int widthThreshold = 5, int angleDiffThreshold = 5, bool needCoordinates = true)
        {
            try
            {
                var schematic = GetShematic(deviceUniqueKey);
                if (schematic == null)
                    return null;
                var channels = needCoordinates ? GetChannels(deviceUniqueKey, schematic) : schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.D == deviceUniqueKey).ToList();
                if (channels.Count == 0)
                    return null;

                var devices = GetDevicesNearby(deviceUniqueKey, nearbyDistanceThreshold, channels, schematic, out var actualDistance, needCoordinates);
                if (devices.Count == 0)
                    return null;
                
                // Comparison runs on the dataset before currentDatasetTime, so every device is
                // read at the same earlier moment.
                var datesetTime = SqlCommands.GetPreviousTime(deviceUniqueKey, currentDatasetTime);
                if (datesetTime == null)
                    return null;

                var models = new List<EnvelModelDevice>();
                // Grouping by device key merges this device's channels with its neighbours'
                // channels, giving one model per device with its allowed channels.
                foreach (var groupedDates in devices.Concat(channels).GroupBy(i => i.D))
                {
                    var fullData = GetFullPdInfo(groupedDates.Key, datesetTime.Value, deviceType);
                    if (fullData?.PulseInfo != null)
                    {
                        var channelsIds = groupedDates.Select(g => g.C).Distinct();

                        var result = new EnvelModelDevice()
                        {
                            AllowedChannels = new HashSet<int>(channelsIds.Select(c => (int)c)),
                            PreviousData = fullData.PulseInfo,
                            UniqueId = groupedDates.Key
                        };

                        // Only the device under analysis also receives the current dataset.
                        if (groupedDates.Key == deviceUniqueKey)
                            result.CurrentData = currentDataset?.PulseInfo;

                        if (result.AllowedChannels.Count > 0)
                            models.Add(result);
                    }
                }

                // The key starts with the tick count, then the devices' cache keys ordered by id,
                // so the same set at the same time reuses the pattern result for 20 seconds.
                var deviceKeysHashWithDateTime = $@"{datesetTime.Value.Ticks}{string.Join("-", models.OrderBy(d => d.UniqueId).Select(d => d.CacheKey))}";
                var infoResult = CacheManager.GetOrAddGet(deviceKeysHashWithDateTime,
                    TimeSpan.FromSeconds(20), true, () =>
                    {
                        return new EnvelModelSimilarPattern(models)
                        {
                            MinPhaseDiff = angleDiffThreshold,
                            MinWidthDiff = widthThreshold
                        }.Process();
                    });
                if (infoResult == null || infoResult.Accept == null)
                    return null;

                // The group must contain at least nearbyCountThreshold sensors, 3 by default,
                // before any channel is discarded.
                if (infoResult.GetSensorCount() < nearbyCountThreshold)
                    return null;

                var gisModuleResult = new GisNoiseReductionModuleResult()
                {
                    GroupRadius = actualDistance
                };
                // Only this device's own channels go into the discard list; discards for
                // neighbours are left out.
                gisModuleResult.Discard.AddRange(infoResult.Discard.Where(f => f.Device == deviceUniqueKey).Select(f => f.Channel).Distinct());
                var diff = infoResult.MinMaxGap;
                // A NaN gap leaves KeepMaxResult unchanged.
                if (!double.IsNaN(diff) && diff < maxMinGapThreshold)
                    gisModuleResult.KeepMaxResult = false;
                // The dominant channel is reported only when it belongs to this device.
                if (infoResult.Accept.Device == deviceUniqueKey)
                {
                    gisModuleResult.MaxAmplitudeChannel = infoResult.Accept.Channel;
                }

                return gisModuleResult;
            }
            catch
            {
                return null;
            }
        }
    }
}
