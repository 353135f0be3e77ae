using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Arrival time differences between the sensors of a multi-sensor dataset, for 3-D location.
    /// </summary>
    public static class LocationUnit3D
    {
        /// <summary>
        /// Pulses of one discharge reach all sensors within this time (ms, i.e. 1 µs).
        /// </summary>
        public const double EventWindow = 1e-3;

        const double NsPerMs = 1e6;

        /// <summary>
        /// Matches every pulse of the reference channel with the nearest pulse in time on channel
        /// (within EventWindow) and returns their differences, channel minus reference, in ns
        /// times factor. Only pulses in filter are used when it is given, and only pulses of at
        /// least ampThreshold. Null when a channel is missing or no pulse matches.
        /// </summary>
        public static GisResultDiff Diff(PdChannelCollection<IComplexPulse> device, IComplexPulse[] filter, int channel, int reference, double ampThreshold, double factor)
        {
            if (device == null || !device.TryGetValue(channel, out var first) || !device.TryGetValue(reference, out var second))
                return null;
            var times = Usable(first, filter, ampThreshold).Select(p => p.TimeOfArrival).OrderBy(t => t).ToArray();
            var result = new GisResultDiff();
            if (times.Length == 0)
                return null;
            foreach (var pulse in Usable(second, filter, ampThreshold))
            {
                var i = Array.BinarySearch(times, pulse.TimeOfArrival);
                if (i < 0) i = ~i;
                // The nearest is either the first later pulse or the one before it.
                if (i == times.Length || i > 0 && pulse.TimeOfArrival - times[i - 1] < times[i] - pulse.TimeOfArrival)
                    i--;
                var dt = times[i] - pulse.TimeOfArrival;
                if (Math.Abs(dt) > EventWindow)
                    continue;
                result.Items.Add(new GisResultPair { Difference = dt * NsPerMs * factor });
            }
            return result.Items.Count == 0 ? null : result;
        }

        private static IEnumerable<IComplexPulse> Usable(IEnumerable<IComplexPulse> channel, IComplexPulse[] filter, double ampThreshold)
        {
            return channel.Where(p => p.FilterState != FilterState.Disabled && p.ActualAmplitude >= ampThreshold
                                      && (filter == null || filter.Contains(p)));
        }
    }
}
