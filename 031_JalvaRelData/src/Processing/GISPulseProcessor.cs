using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Locates discharges between two sensors of a GIS by the difference of the pulses' arrival times.
    /// </summary>
    public class GISPulseProcessor
    {
        /// <summary>
        /// Bin width of GetPulseLine when none is given, m.
        /// </summary>
        public const double DefaultStep = 0.5;

        /// <summary>
        /// Pairs each pulse of sensor 0 with the nearest pulse of sensor 1 whose arrival differs by no more than the
        /// settings' pairing window (each sensor-1 pulse used once). Null when no pair is found. Both sensors must use
        /// the same synchronisation (syncType) for their times to compare; filter, when given, keeps only the
        /// sensor-0 pulses that are also in it.
        /// </summary>
        public GISPulseProcessorResult Process(IEnumerable<IComplexPulse> pulses0, IEnumerable<IComplexPulse> pulses1, GISPulseProcessorSettings settings, DateTime time, int syncType, IEnumerable<IComplexPulse> filter)
        {
            var source = (filter == null ? pulses0 : pulses0.Intersect(filter)).OrderBy(p => p.TimeOfArrival).ToList();
            var targets = pulses1.OrderBy(p => p.TimeOfArrival).ToList();
            var used = new bool[targets.Count];
            var window = settings.MaxDelay;
            var diff = new GisResultDiff();
            foreach (var pulse in source)
            {
                var best = -1;
                var bestDelay = double.MaxValue;
                for (int i = 0; i < targets.Count; i++)
                {
                    if (used[i])
                        continue;
                    // Arrival times are in ms, differences in ns.
                    var delay = (targets[i].TimeOfArrival - pulse.TimeOfArrival) * 1e6;
                    if (Math.Abs(delay) <= window && Math.Abs(delay) < Math.Abs(bestDelay))
                    {
                        best = i;
                        bestDelay = delay;
                    }
                }
                if (best >= 0)
                {
                    used[best] = true;
                    diff.Items.Add(new GisResultPair { Difference = bestDelay });
                }
            }
            return diff.Items.Count == 0 ? null : new GISPulseProcessorResult { Time = time, Signals = new[] { diff } };
        }

        /// <summary>
        /// Histogram of distances in bins of step metres (DefaultStep for 0), the bins that hold any, in order.
        /// </summary>
        public static List<PulseLineItem> GetPulseLine(List<double> distances, double step)
        {
            if (step <= 0)
                step = DefaultStep;
            return distances
                .GroupBy(d => Math.Round(d / step))
                .OrderBy(g => g.Key)
                .Select(g => new PulseLineItem { Meters = g.Key * step, Count = g.Count() })
                .ToList();
        }
    }
}
