/*
 * Decides which channels of one device to discard as noise by comparing its previous-period pulse
 * data with the data of related devices in the same stored schematic. Related devices are found in
 * one of two ways: by coordinates, taking entries within a distance threshold, or by shared group
 * items. Each public method follows the same path: find the schematic, collect the device's own
 * entries and its neighbours, load each device's data for the previous time, and pass them to a
 * pattern model whose verdict is narrowed to the target device's channels. The schematic list is
 * loaded on first use and read under one lock, while pulse data and model results are kept in a
 * shared memory cache for 20 seconds. Both public methods return null instead of throwing on any
 * failure or missing data.
 */
using JalvaRel.Circuit;
using JalvaRel.Data;
using JalvaRel.PdExpert;
using netExtensionLib.net4.Cache;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace JalvaRel.Server.Location
{
    public class GisNoiseReductionModule
    {
        /// <summary>
        /// Single shared instance, so every caller going through Current shares the schematic list
        /// and the result cache held in its fields.
        /// </summary>
        public static GisNoiseReductionModule Current { get; } = new GisNoiseReductionModule();
        /// <summary>
        /// Guards _items and the schematic queries, so schematic reads are serialised across
        /// threads.
        /// </summary>
        private readonly object _lock = new object();
        private MemoryCacheManader CacheManager { get; } = new MemoryCacheManader(32, 20, 20);
        /// <summary>
        /// Stays null until a load returns a non-null list, so a null load is retried on the next
        /// call.
        /// </summary>
        private List<SavePackage> _items;

        private SavePackage GetShematic(long deviceUniqueKey)
        {
            lock (_lock)
            {
                try
                {
                    if (_items == null)
                    {
                        _items = DB.SqlCommands.LoadSchematic();
                    }
                    if (_items == null) return null;
                    // Picks the first package holding any entry for the device; one matching entry
                    // is enough.
                    return _items.FirstOrDefault(i => i.Attachments.SelectMany(a => a.Devices).Any(d => d.D == deviceUniqueKey));
                }
                catch
                {
                    // A failed load or query gives null here, which makes both public methods
                    // return null.
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns only the device's own entries that carry coordinates; entries without
        /// coordinates cannot find neighbours by distance.
        /// </summary>
        private List<DevId> GetChannels(long deviceUniqueKey, SavePackage schematic)
        {
            lock (_lock)
            {
                return schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.HasCoordinates && d.D == deviceUniqueKey).ToList();
            }
        }

        private List<DevId> GetChannelsByGroups(long deviceUniqueKey, SavePackage schematic)
        {
            lock (_lock)
            {
                return schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.HasGroups && d.D == deviceUniqueKey).ToList();
            }
        }


        /// <summary>
        /// Collects other devices' entries lying within nearbyDistanceThreshold of any of the given
        /// channels, and reports the largest accepted distance in actualDistance, which becomes the
        /// group radius. A pair (D, C) is added only once, but actualDistance is still updated on
        /// repeats. Example: threshold 4 with distances 2.5, 3.8 and 5 gives two neighbours and
        /// actualDistance 3.8.
        /// </summary>
        private List<DevId> GetDevicesNearby(long deviceUniqueKey, double nearbyDistanceThreshold, List<DevId> channels, SavePackage schematic, out double actualDistance, bool needCoordinates)
        {
            lock (_lock)
            {
                actualDistance = 0;
                var rs = new List<DevId>();

                if (needCoordinates)
                {
                    foreach (var i in channels.Where(i => i.HasCoordinates))
                    {
                        // The device's own entries are excluded by D, so its other channels never
                        // count as its neighbours.
                        foreach (var n in schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.HasCoordinates && d.D != deviceUniqueKey))
                        {
                            double d = n.DistanceTo(i);
                            if (d < nearbyDistanceThreshold)
                            {
                                if (d > actualDistance) actualDistance = d;
                                if (!rs.Any(s => s.D == n.D && s.C == n.C))
                                {
                                    rs.Add(n); continue;
                                }
                            }
                        }
                    }
                }
                else
                {
                    foreach (var c in channels)
                    {
                        foreach (var n in schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.D != deviceUniqueKey))
                        {
                            // If either side lacks coordinates, d stays 0 and the entry is
                            // accepted whenever the threshold is positive; when both sides have
                            // coordinates the real distance applies.
                            double d = 0;
                            if (c.HasCoordinates && n.HasCoordinates)
                            {
                                d = n.DistanceTo(c);
                            }
                            if (d < nearbyDistanceThreshold)
                            {
                                if (d > actualDistance) actualDistance = d;
                                if (!rs.Any(s => s.D == n.D && s.C == n.C))
                                {
                                    rs.Add(n); continue;
                                }
                            }
                        }
                    }
                }
                return rs;
            }
        }

        /// <summary>
        /// A neighbour is an entry of another device that shares at least one group item with any
        /// of the device's grouped channels; no distance is computed.
        /// </summary>
        private List<DevId> GetDevicesNearbyByGroups(long deviceUniqueKey, List<DevId> channels, SavePackage schematic)
        {
            lock (_lock)
            {
                var rs = new List<DevId>();
                foreach (var i in channels.Where(i => i.HasGroups))
                {
                    foreach (var n in schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.HasGroups && d.D != deviceUniqueKey && d.Groups.Items.Intersect(i.Groups.Items).Any()))
                    {
                        if (!rs.Any(s => s.D == n.D && s.C == n.C))
                        {
                            rs.Add(n); continue;
                        }
                    }
                }
                return rs;
            }
        }

        /// <summary>
        /// Memoised for 20 seconds under a key built from the device key and the time ticks, so
        /// repeated calls and both public methods reuse one load.
        /// </summary>
        private FullPdInfo GetFullPdInfo(long deviceUniqueKey, DateTime time, string deviceType)
        {
            return CacheManager.GetOrAddGet($"{deviceUniqueKey}-{time.Ticks}", TimeSpan.FromSeconds(20), false, () =>
            {
                try
                {
                    // Reads a one-second range at time, using the setup needed for deviceType;
                    // that same deviceType is applied to every device, neighbours included.
                    var bs = DB.SqlCommands.GetRangeDataBlocks(deviceUniqueKey, time, DefaultHandlers.Items.SetupNeeded(deviceType), TimeSpan.FromSeconds(1), 0, 1, 3, 4);
                    // Without any block of type 0 or 3 the data counts as absent and null is
                    // returned.
                    if (bs == null || bs.Items.Count == 0 || !bs.Items.SelectMany(b => b.Blocks).Any(b => b.Type == 0 || b.Type == 3)) return null;
                    var rv = new FullPdInfo() { HasPdBlocks = bs.HasPdBlocks };
                    // An DALNORIO device is treated as having PD blocks even when the stored data
                    // reports none.
                    if (rv.HasPdBlocks == false && deviceType == "DALNORIO")
                    {
                        rv.HasPdBlocks = true;
                    }
                    rv.SetupInfo = bs.GetPdSetupInfo(deviceType, out _, out _);
                    rv.PulseInfo = bs.GetJoinnedPdData(deviceType, true);
                    rv.Source = bs;
                    return rv;
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Geometric variant. Returns null when the device is in no schematic, has no usable
        /// channels or no previous time, when the model accepts nothing, or when GetSensorCount is
        /// below nearbyCountThreshold. Otherwise it reports this device's discarded channels, the
        /// group radius, the KeepMaxResult flag, and the accepted channel if that channel belongs
        /// to this device.
        /// </summary>
        public GisNoiseReductionModuleResult GetChannelsToDiscard(long deviceUniqueKey, string deviceType, DateTime currentDatasetTime, double maxMinGapThreshold, FullPdInfo currentDataset, int nearbyCountThreshold = 3, double nearbyDistanceThreshold = 4, int widthThreshold = 5, int angleDiffThreshold = 5, bool needCoordinates = true)
        {
            try
            {
                var schematic = GetShematic(deviceUniqueKey);
                if (schematic == null) return null;


                // With needCoordinates false, all of the device's entries are used, with or
                // without coordinates.
                var channels = needCoordinates ? GetChannels(deviceUniqueKey, schematic) : schematic.Attachments.SelectMany(a => a.Devices).Where(d => d.D == deviceUniqueKey).ToList();
                if (channels.Count == 0) return null;

                var devicesNearby = GetDevicesNearby(deviceUniqueKey, nearbyDistanceThreshold, channels, schematic, out double groupRadius, needCoordinates);

                // The comparison uses the previous stored time, not currentDatasetTime; if there
                // is no storage service, the null-conditional gives no value and the method
                // returns null.
                var previousTime = DB.DataStorageService.Current?.GetPreviousTime(deviceUniqueKey, currentDatasetTime);
                if (!previousTime.HasValue) return null;

                var devicesForMerge = new List<EnvelModelDevice>();
                // Own entries and neighbours are grouped by device, so each device becomes one
                // model input whose allowed channels are the distinct C values found for it.
                foreach (var d in devicesNearby.Concat(channels).GroupBy(i => i.D))
                {
                    var pd = GetFullPdInfo(d.Key, previousTime.Value, deviceType);
                    // Devices with no pulse data at the previous time are left out, and this
                    // applies to the target device as well.
                    if (pd?.PulseInfo != null)
                    {
                        var channelNumbers = d.Select(g => g.C).Distinct();
                        var dev = new EnvelModelDevice()
                        {
                            AllowedChannels = new HashSet<int>(channelNumbers.Select(c => (int)c)),
                            PreviousData = pd.PulseInfo,
                            UniqueId = d.Key

                        };
                        if (d.Key == deviceUniqueKey)
                        {
                            // Only the target device gets current data; the other devices are
                            // compared on previous data alone.
                            dev.CurrentData = currentDataset?.PulseInfo;
                        }
                        if (dev.AllowedChannels.Count > 0)
                        {
                            devicesForMerge.Add(dev);
                        }
                    }
                }

                // Devices are ordered by UniqueId before joining, so the same set always yields
                // the same key; for example, ticks 100 and device cache keys A and B give
                // "100A-B".
                string cacheKey = $"{previousTime.Value.Ticks}{string.Join("-", devicesForMerge.OrderBy(d => d.UniqueId).Select(d => d.CacheKey))}";
                var rsTry = CacheManager.GetOrAddGet(cacheKey, TimeSpan.FromSeconds(20), true, () => new EnvelModelSimilarPattern(devicesForMerge)
                {
                    MinPhaseDiff = angleDiffThreshold,
                    MinWidthDiff = widthThreshold,
                }.Process());
                if (rsTry == null || rsTry.Accept == null) return null;

                // Fewer sensors than nearbyCountThreshold gives no result at all rather than an
                // empty one.
                if (rsTry.GetSensorCount() < nearbyCountThreshold) return null;


                var rs = new GisNoiseReductionModuleResult()
                {
                    GroupRadius = groupRadius,

                };
                // Keeps only this device's discard entries, each channel once, even though the
                // model judged every device.
                rs.Discard.AddRange(rsTry.Discard.Where(f => f.Device == deviceUniqueKey).Select(f => f.Channel).Distinct());
                var minMaxGap = rsTry.MinMaxGap;
                // A NaN gap leaves KeepMaxResult at its default, and only a gap below
                // maxMinGapThreshold clears it; for example, gap 2 with threshold 3 clears it,
                // while gap 3 does not.
                if (!double.IsNaN(minMaxGap))
                {
                    if (minMaxGap < maxMinGapThreshold)
                    {
                        rs.KeepMaxResult = false;
                    }
                }
                // MaxAmplitudeChannel stays unset when the accepted channel belongs to a
                // neighbour.
                if (rsTry.Accept.Device == deviceUniqueKey)
                {
                    rs.MaxAmplitudeChannel = rsTry.Accept.Channel;
                }
                return rs;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Group-based variant of the same flow: neighbours come from shared groups, the sorted
        /// model uses factor and amplitude thresholds, and nearbyCountThreshold has no default.
        /// </summary>
        public GisNoiseReductionModuleResult GetChannelsToDiscardUsingGroups(long deviceUniqueKey, string deviceType, DateTime currentDatasetTime, double maxMinGapThreshold, FullPdInfo currentDataset, int nearbyCountThreshold, double factorThreshold, double ampDiffThreshold)
        {
            try
            {
                var schematic = GetShematic(deviceUniqueKey);
                if (schematic == null) return null;


                var channels = GetChannelsByGroups(deviceUniqueKey, schematic);
                if (channels.Count == 0) return null;

                var devicesNearby = GetDevicesNearbyByGroups(deviceUniqueKey, channels, schematic);

                var previousTime = DB.DataStorageService.Current?.GetPreviousTime(deviceUniqueKey, currentDatasetTime);
                if (!previousTime.HasValue) return null;

                var devicesForMerge = new List<EnvelModelDevice>();
                foreach (var d in devicesNearby.Concat(channels).GroupBy(i => i.D))
                {
                    var pd = GetFullPdInfo(d.Key, previousTime.Value, deviceType);
                    if (pd?.PulseInfo != null)
                    {
                        var channelNumbers = d.Select(g => g.C).Distinct();
                        var dev = new EnvelModelDevice()
                        {
                            AllowedChannels = new HashSet<int>(channelNumbers.Select(c => (int)c)),
                            PreviousData = pd.PulseInfo,
                            UniqueId = d.Key

                        };
                        if (d.Key == deviceUniqueKey)
                        {
                            dev.CurrentData = currentDataset?.PulseInfo;
                        }
                        if (dev.AllowedChannels.Count > 0)
                        {
                            devicesForMerge.Add(dev);
                        }
                    }
                }

                string cacheKey = $"{previousTime.Value.Ticks}{string.Join("-", devicesForMerge.OrderBy(d => d.UniqueId).Select(d => d.CacheKey))}";
                // Uses the same cache and the same key form as GetChannelsToDiscard.
                var rsTry = CacheManager.GetOrAddGet(cacheKey, TimeSpan.FromSeconds(20), true, () => new EnvelModelSimilarPatternSorted(devicesForMerge)
                {
                    FactorThreshold = factorThreshold,
                    AmpDifferenceThreshold = ampDiffThreshold,
                }.Process());
                if (rsTry == null || rsTry.Accept == null) return null;

                if (rsTry.GetSensorCount() < nearbyCountThreshold) return null;


                var rs = new GisNoiseReductionModuleResult()
                {
                    GroupRadius = double.MaxValue,

                };
                rs.Discard.AddRange(rsTry.Discard.Where(f => f.Device == deviceUniqueKey).Select(f => f.Channel).Distinct());
                var minMaxGap = rsTry.MinMaxGap;
                if (!double.IsNaN(minMaxGap))
                {
                    if (minMaxGap < maxMinGapThreshold)
                    {
                        rs.KeepMaxResult = false;
                    }
                }
                if (rsTry.Accept.Device == deviceUniqueKey)
                {
                    rs.MaxAmplitudeChannel = rsTry.Accept.Channel;
                }
                return rs;
            }
            catch
            {
                return null;
            }
        }
    }
}
