using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    public static class PdExpertExtensions
    {
        /// <summary>
        /// dBm to watts: 30 dBm gives 1 W.
        /// </summary>
        public static double FromDbmsPwr(this double ampInDbm) => Math.Pow(10, ampInDbm / 10) / 1000;

        /// <summary>
        /// dBm to RMS volts across 50 ohms: 30 dBm gives sqrt(50 * 1), about 7.07 V.
        /// </summary>
        public static double FromDbmsVolts(this double ampInDbm) => Math.Sqrt(50 * FromDbmsPwr(ampInDbm));
    
        /// <summary>
        /// Power of the pulses as PDMatrix.GetPower counts it: the amplitudes summed, dBm ones as volts.
        /// </summary>
        public static double Power(this IEnumerable<IComplexPulse> pulses)
        {
            double power = 0;
            foreach (var pulse in pulses)
                power += pulse.Owner != null && pulse.Owner.IsHF ? pulse.ActualAmplitude : pulse.ActualAmplitude.FromDbmsVolts();
            return power;
        }

        /// <summary>
        /// The amplitude exceeded at a rate of 0.2 pulses per second over the channel's measurement time (at least by
        /// the largest pulse), as PDMatrix.CalculateQ02 does for a pattern; NaN for no pulses.
        /// </summary>
        public static double GetQ02(this IEnumerable<IComplexPulse> pulses)
        {
            var list = pulses.ToList();
            return list.Count == 0 ? double.NaN : list.GetQ02Signed();
        }

        /// <summary>
        /// Q02 keeping the sign: bipolar amplitudes (one polarity of HF pulses) are ranked by magnitude,
        /// others (dBm) by value. 0 for no pulses.
        /// </summary>
        public static double GetQ02Signed(this IEnumerable<IComplexPulse> pulses, bool bipolar = false)
        {
            var list = pulses.ToList();
            if (list.Count == 0)
                return 0;
            var duration = list[0].Owner?.MeasureLength ?? 0;
            return Q02(list.Select(p => p.ActualAmplitude), Math.Max(1, 0.2 * duration), bipolar);
        }

        /// <summary>
        /// Q02 of recorded amplitudes: the amplitude reached by 0.2 pulses per mains period over length
        /// (at least by the largest), ranked as in GetQ02Signed. No amplitudes give 0, or -infinity for
        /// UHF (dBm).
        /// </summary>
        public static double GetQ02(this IEnumerable<float> amplitudes, TimeSpan length, bool bipolar, double freq, bool isUhf)
        {
            var list = amplitudes.Select(a => (double)a).ToList();
            if (list.Count == 0)
                return isUhf ? double.NegativeInfinity : 0;
            return Q02(list, Math.Max(1, 0.2 * length.TotalSeconds * freq), bipolar);
        }

        private static double Q02(IEnumerable<double> amplitudes, double needed, bool bipolar)
        {
            var sorted = (bipolar ? amplitudes.OrderByDescending(a => Math.Abs(a)) : amplitudes.OrderByDescending(a => a)).ToList();
            return sorted[Math.Min((int)Math.Ceiling(needed), sorted.Count) - 1];
        }
}
}
