/*
 * Estimates partial-discharge source distances between a device channel and its neighbouring
 * channels by comparing pulses recorded at the same timestamps. GetPulseGroup pulls per-device
 * records from DataSource once, caches them under a lock, and picks out one channel's pulses
 * together with peak amplitude and power figures from FilterPulses. Process first compares the
 * source against every neighbour, then, if any distance was found, compares the neighbours with
 * each other. ProcessGroup runs these comparisons in parallel through the shared
 * GISPulseProcessor, and ProcessResult reduces the per-timestamp outputs to one distance by taking
 * the most populated distance line.
 */
using JalvaRel.Circuit;
using JalvaRel.Data;
using JalvaRel.Data.Processing;
using JalvaRel.PdExpert;
using netExtensionLib.Xml;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace JalvaRel.Server.Location
{
    public sealed class AutoLocationModule
    {
        /// <summary>
        /// One processor instance is shared by every parallel comparison that ProcessGroup starts.
        /// </summary>
        private readonly GISPulseProcessor _processor = new GISPulseProcessor();

        /// <summary>
        /// Cache keyed by device key D; each value is the list of timestamped channel collections
        /// returned by DataSource, filled lazily by GetPulseGroup and emptied by Clear.
        /// </summary>
        private Dictionary<uint, List<Tuple<DateTime, PdChannelCollection<IComplexPulse>>>> _deviceData = new Dictionary<uint, List<Tuple<DateTime, PdChannelCollection<IComplexPulse>>>>();

        /// <summary>
        /// Guards _deviceData, because GetPulseGroup is called from several Parallel.ForEach
        /// threads at once.
        /// </summary>
        private readonly object _lock = new object();

        private IAutoLocationModuleDataSource _dataSource;
        public IAutoLocationModuleDataSource DataSource { get => _dataSource; set => _dataSource = value; }

        public GISPulseProcessor Processor => _processor;

        public void Clear()
        {
            lock (_lock)
                _deviceData.Clear();
        }

        /// <summary>
        /// Builds one item per cached record that has an enabled channel numbered id.C; returns
        /// null when there is no data source or the device has no data.
        /// </summary>
        public PulseGroup GetPulseGroup(DevId id, PDMatrix sourceFilter)
        {
            if (DataSource == null)
                return null;
            lock (_lock)
            {
                if (!_deviceData.TryGetValue(id.D, out var deviceData))
                {
                    deviceData = DataSource.GetDeviceData(id.D);
                    // A null answer is not cached, so the data source is asked again on the next
                    // call for this device.
                    if (deviceData == null)
                        return null;
                    _deviceData.Add(id.D, deviceData);
                }

                var result = new PulseGroup();
                foreach (var item in deviceData)
                {
                    var channelData = item.Item2.Values.FirstOrDefault(c => c.IsEnabled && c.Number == id.C);
                    if (channelData != null)
                    {
                        double amp;
                        double power;
                        // With a filter, amplitude and power are measured on the masked pulses
                        // only, while the item still holds the whole channel.
                        if (sourceFilter == null)
                            FilterPulses(channelData, out amp, out power);
                        else
                        {
                            var targetPulses = sourceFilter.UseAsMask(channelData);
                            FilterPulses(targetPulses, out amp, out power);
                        }

                        result.Items.Add(new PulseGroupItem(channelData, item.Item1));
                        // Group Amp and Pwr are the largest values over all timestamps.
                        result.Amp = Math.Max(result.Amp, amp);
                        result.Pwr = Math.Max(result.Pwr, power);
                    }
                }
                return result;
            }
        }

        public IEnumerable<AutoLocationModuleResult> Process(DevId source, IEnumerable<DevId> neighbours, GISPulseProcessorSettings sourceSettings, bool clear = true, PDMatrix sourceFilter = null)
        {
            try
            {
                // These assignments change the caller's settings object, so every later use of it
                // sees relative mode and the 50 limits.
                sourceSettings.IsRelative = true;
                sourceSettings.OffsetInM = true;
            
                sourceSettings.MaxDistance = 50;
                sourceSettings.Distance = 50;

                var result = new ConcurrentBag<AutoLocationModuleResult>();
                if (_dataSource == null)
                    return result;
                ProcessGroup(source, neighbours, sourceSettings, result, sourceFilter);

                // Neighbour pairs are only compared when the source produced at least one
                // distance; only results present at this point get IsMain set.
                if (result.Count > 0)
                {
                    foreach (var item in result)
                    {
                        item.IsMain = true;
                    }

                    var least = new List<DevId>();
                    least.AddRange(neighbours);

                    if (least.Count > 1)
                    {
                        // Each neighbour is compared with the ones still in the list and then
                        // removed, so each unordered pair is processed once; with neighbours A, B
                        // and C this yields A-B, A-C, then B-C.
                        foreach (var newSource in least.ToArray())
                        {
                            var newNeighbours = least.Where(n => n != newSource).ToArray();
                            if (newNeighbours.Length == 0)
                                break;
                            ProcessGroup(newSource, newNeighbours, sourceSettings, result, null);
                            least.Remove(newSource);
                        }
                    }
                }

                // Passing clear as false keeps the cached device data for a later call.
                if (clear)
                    Clear();

                return result;
            }
            catch
            {
                // Any exception discards results gathered so far and yields an empty array.
                return new AutoLocationModuleResult[0];
            }
        }

        private void ProcessGroup(DevId source, IEnumerable<DevId> neighbours, GISPulseProcessorSettings sourceSettings, ConcurrentBag<AutoLocationModuleResult> result, PDMatrix sourceFilter)
        {
            Parallel.ForEach(neighbours, target =>
            {
                try
                {
                    // The serialise and deserialise round trip gives each parallel target its own
                    // settings copy, so the per-pair offsets set below don't clash between
                    // threads.
                    var settings = sourceSettings.StringSerializeAs().StringDeserializeAs<GISPulseProcessorSettings>();
                    var sourceData = GetPulseGroup(source, sourceFilter);
                    var targetData = GetPulseGroup(target, null); 

                    if (source.L.HasValue)
                        settings.Offset0Meters = source.L.Value;
                    if (target.L.HasValue)
                        settings.Offset1Meters = target.L.Value;

                    if (sourceData != null && targetData != null)
                    {
                        if (sourceData.Items.Count > 0 && targetData.Items.Count > 0)
                        {
                            var resultList = new List<GISPulseProcessorResult>();
                            // Only timestamps present for both source and target are paired.
                            foreach (var p in sourceData.Items.Join(targetData.Items, a => a.Time, b => b.Time, (a, b) => new { S0 = a, S1 = b, T = a.Time }))
                            {
                                var firstX = p.S0.Pulses.FirstOrDefault();
                                var firstY = p.S1.Pulses.FirstOrDefault();
                                if (firstX != null && firstY != null)
                                {
                                    // Pairs are skipped when the first pulse on either side is
                                    // missing or the two sides report different sync types.
                                    if (firstX.Owner.Owner.SyncType == firstY.Owner.Owner.SyncType)
                                    {
                                        var res = _processor.Process(p.S0.Pulses, p.S1.Pulses, settings, p.T, firstX.Owner.Owner.SyncType, null);
                                        if (res != null)
                                            resultList.Add(res);
                                    }
                                }
                            }

                            // Only pairs with an accepted distance reach the result bag; failures
                            // in one target are swallowed and don't stop the others.
                            var dist = ProcessResult(resultList, settings);
                            if (dist != null)
                            {
                                var item = new AutoLocationModuleResult()
                                {
                                    SourceData = new AutoLocationModuleResult.SourcePulseData(sourceData.Amp, sourceData.Pwr),
                                    TargetData = new AutoLocationModuleResult.SourcePulseData(targetData.Amp, targetData.Pwr),
                                    Source = source,
                                    Target = target,
                                    Distance = dist.Value
                                };
                                result.Add(item);
                            }
                        }
                    }
                }
                catch
                {
                }                
            });
        }

        /// <summary>
        /// Returns the unblocked pulses that pass the amplitude cut, with amp defaulting to -75 and
        /// power to 0.
        /// </summary>
        private IEnumerable<IComplexPulse> FilterPulses(IEnumerable<IComplexPulse> pulses, out double amp, out double power)
        {
            amp = -75.0;
            power = 0;            
            var result = new List<IComplexPulse>();

            var p0 = pulses.Where(p => p.IsNotBlocked()).ToArray();
            var p1 = p0.FirstOrDefault();

            // With no unblocked pulse, the input comes back unchanged and amp and power keep their
            // defaults.
            if (p1 == null)
                return pulses;

            double min = double.MinValue;
            double max = 0;
            // For non-HF channels only the top three quarters of the amplitude span is kept: with
            // amplitudes from -60 to -20, dif is 30 and min becomes -50; for HF channels min stays
            // double.MinValue, so all unblocked pulses pass.
            if (!p1.Owner.IsHF)
            {
                min = p0.Min(p => p.ActualAmplitude);
                max = p0.Max(p => p.ActualAmplitude);
                var dif = Math.Abs(max - min) * 0.75;
                min = max - dif;
               
            }

            foreach (var pulse in p0)
            {
                if (pulse.ActualAmplitude < min)
                    continue;
                result.Add(pulse);
            }

            if (result.Count > 0)
            {
                amp = result.GetQ02();
                // A Q02 value at or below -75 is replaced by the largest amplitude, which is 0 for
                // HF channels.
                if (amp <= -75)
                {
                    amp = max;
                }
                power = result.Power();
            }

            return result;
        }

        /// <summary>
        /// Turns every signal item's difference into a distance, groups them with GetPulseLine and
        /// returns the meters of the line holding the most values, or null.
        /// </summary>
        public static double? ProcessResult(List<GISPulseProcessorResult> result, GISPulseProcessorSettings settings)
        {
            var distanceList = new List<double>();
            double maxDist = 0.0;

            foreach (var item in result)
            {
                var res = item.Signals;
                if (settings.IsRelative)
                    maxDist = settings.GetMaxRelDistance(res);

                foreach (var ri in res.SelectMany(s => s.Items))
                {
                    settings.GetDistance(ri.Difference, maxDist, out var d, out var l);
                    if (settings.IsRelative)
                        distanceList.Add(d / 2.0);
                    else
                        distanceList.Add(d);
                }
            }
            if (distanceList.Count > 0)
            {
                var lines = GISPulseProcessor.GetPulseLine(distanceList, 0.0);
                var max = lines.OrderByDescending(l => l.Count).FirstOrDefault();
                // The chosen line must hold more than 30 values and more than a third of the
                // average line count.
                if (max != null && max.Count > 30)
                {
                    var avg = lines.Average(l => l.Count);
                    if (max.Count > avg * 0.33)
                        return max.Meters;
                }
            }
            return null;
        }
    }
}
