using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The PD figures of one zone of a defect on a domain: its power, Q02 amplitude and pulse count,
    /// its power centre and the centres of its four phase quarters, with the totals of the domain.
    /// </summary>
    public class ZoneParameters
    {
        public double Power { get; set; }

        public double Q02 { get; set; }

        public double Count { get; set; }

        public PowerCenter PowerCenter { get; set; } = new PowerCenter();

        public PowerCenter[] PowerCenters { get; set; } = { new PowerCenter(), new PowerCenter(), new PowerCenter(), new PowerCenter() };

        public double TotalPower { get; set; }

        public int TotalCount { get; set; }

        /// <summary>
        /// Points are (phase, amplitude, count, energy) of the domain; zone the defect's zone moved by
        /// shift degrees. Q02 is the amplitude reached by 0.2 × duration pulses counted from the top
        /// (at least the largest one). Polarity applies to bipolar data only.
        /// </summary>
        internal static ZoneParameters Calculate(IList<(double phase, double amp, double count, double energy)> points, PdDefectZone zone, double shift, bool bipolar, double duration)
        {
            var from = ShiftPhase(zone.PhaseRange.From, shift);
            var to = ShiftPhase(zone.PhaseRange.To, shift);
            var range = new PdRange(from, to);
            var inZone = points.Where(p => range.ContainsPhase(p.phase) && (!bipolar || zone.Polarity == Polarity.Any
                || (zone.Polarity == Polarity.Positive ? p.amp >= 0 : p.amp < 0))).ToList();
            var result = new ZoneParameters
            {
                Power = inZone.Sum(p => p.energy),
                Count = inZone.Sum(p => p.count),
                TotalPower = points.Sum(p => p.energy),
                TotalCount = (int)Math.Round(points.Sum(p => p.count)),
                Q02 = CalculateQ02(inZone, duration),
                PowerCenter = PowerCenter.Calculate(inZone.Select(p => (p.phase, p.amp, p.energy)).ToList()),
            };
            var width = ((to - from) % 360 + 360) % 360;
            for (int i = 0; i < 4; i++)
            {
                var quarter = new PdRange(ShiftPhase(from, width * i / 4), ShiftPhase(from, width * (i + 1) / 4));
                result.PowerCenters[i] = PowerCenter.Calculate(inZone.Where(p => quarter.ContainsPhase(p.phase)).Select(p => (p.phase, p.amp, p.energy)).ToList());
            }
            return result;
        }

        internal static double CalculateQ02(IEnumerable<(double phase, double amp, double count, double energy)> points, double duration)
        {
            var needed = Math.Max(1, 0.2 * duration);
            double count = 0, last = 0;
            foreach (var p in points.OrderByDescending(p => Math.Abs(p.amp)))
            {
                count += p.count;
                last = p.amp;
                if (count >= needed)
                    break;
            }
            return last;
        }

        private static double ShiftPhase(double phase, double shift) => ((phase + shift) % 360 + 360) % 360;
    }
}
