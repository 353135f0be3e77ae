using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data.RFM.Models
{
    /// <summary>
    /// Pulse forms too short to hold a pulse's reflections are put together: each pulse with a form and the pulses
    /// arriving within the double flight of the line after it (their forms at their delays) make one longer form.
    /// </summary>
    public static class PulseWaveformAccumulator
    {
        /// <summary>
        /// Whether the channel's longest pulse form (samples times the sampling period, ns) lasts less than
        /// doubleFlights double flights of the line.
        /// </summary>
        public static bool AccumulationNeeded(PdChannel<IComplexPulse> channel, double shortFactor, double lineLength, int doubleFlights)
        {
            var longest = Forms(channel).Select(f => f.Item2.Length).DefaultIfEmpty(0).Max() * channel.Owner.WaveformSamplingPeriod;
            return longest > 0 && longest < doubleFlights * CWTReflectometer.GetDoubleFlight(lineLength, shortFactor);
        }

        /// <summary>
        /// A RelativePulseGroup for each pulse with a form: its form and those of the pulses arriving after it within
        /// the double flight, added at their delays (ms of arrival turned into samples) over the double flight plus
        /// the longest form.
        /// </summary>
        public static IEnumerable<IComplexPulse> GetComparableGroups(PdChannel<IComplexPulse> channel, double shortFactor, double lineLength)
        {
            var dt = channel.Owner.WaveformSamplingPeriod;
            var flight = CWTReflectometer.GetDoubleFlight(lineLength, shortFactor);
            var forms = Forms(channel).OrderBy(f => f.Item1.ActualTimeOfArrival).ToList();
            var result = new List<IComplexPulse>();
            if (dt <= 0 || forms.Count == 0)
                return result;
            var length = (int)Math.Ceiling(flight / dt) + forms.Max(f => f.Item2.Length);
            for (int i = 0; i < forms.Count; i++)
            {
                var sum = new double[length];
                for (int j = i; j < forms.Count; j++)
                {
                    // Arrival times are in ms, the double flight in ns.
                    var delay = (forms[j].Item1.ActualTimeOfArrival - forms[i].Item1.ActualTimeOfArrival) * 1e6;
                    if (delay > flight)
                        break;
                    var start = (int)Math.Round(delay / dt);
                    for (int k = 0; k < forms[j].Item2.Length && start + k < length; k++)
                        sum[start + k] += forms[j].Item2[k];
                }
                result.Add(new RelativePulseGroup(channel, forms[i].Item1, sum));
            }
            return result;
        }

        private static IEnumerable<Tuple<IComplexPulse, double[]>> Forms(PdChannel<IComplexPulse> channel)
        {
            foreach (var pulse in channel)
            {
                if (pulse is IPulseSource source && source.Points != null && source.Points.Count > 0)
                    yield return Tuple.Create(pulse, source.Points.Select(p => (double)p.Y).ToArray());
            }
        }
    }
}
