using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The PRPD envelope of a channel: the largest amplitude above the channel's floor in each of 128
    /// phase bins (2.8125° each), with the patterns (pairs of humps half a period apart) found on it.
    /// </summary>
    public class Envel
    {
        public const int Bins = 128;
        public const double BinDegrees = 360.0 / Bins;

        public Envel(int channel, double[] data)
        {
            Channel = channel;
            Data = data;
        }

        public int Channel { get; }

        public EnvelType Type { get; set; }

        public double[] Data { get; }

        public double SumEnv => Data.Sum();

        /// <summary>
        /// Channels whose patterns match share a group number (set by the model).
        /// </summary>
        public int SplitGroup { get; set; }

        public List<EnvelPattern> Combs { get; } = new List<EnvelPattern>();

        /// <summary>
        /// The patterns, strongest first.
        /// </summary>
        public IEnumerable<EnvelPattern> ActualCombs => Combs.OrderByDescending(c => c.Power);

        /// <summary>
        /// One envelope per pattern, holding only the pattern's humps; the envelope itself when it has
        /// no pattern.
        /// </summary>
        public IEnumerable<Envel> ForAnalyze()
        {
            if (Combs.Count == 0)
            {
                yield return this;
                yield break;
            }
            foreach (var comb in ActualCombs)
            {
                var data = new double[Bins];
                foreach (var i in comb.Bins())
                    data[i] = Data[i];
                yield return new Envel(Channel, data) { Type = Type, SplitGroup = SplitGroup };
            }
        }

        /// <summary>
        /// Finds the patterns: peaks of the smoothed envelope (moving average over window bins) of at
        /// least formula.PeakLevel of the highest, each paired with the peak nearest half a period
        /// later (within formula.PairTolerance bins), strongest first; a peak inside the humps of a
        /// pattern takes part in no other.
        /// </summary>
        internal void FindCombs(EnvelFormula formula, int window)
        {
            Combs.Clear();
            var smooth = Smooth(Data, Math.Max(1, window));
            var max = smooth.Max();
            if (max <= 0)
                return;
            var peaks = Enumerable.Range(0, Bins)
                .Where(i => smooth[i] >= formula.PeakLevel * max && smooth[i] >= smooth[(i + Bins - 1) % Bins] && smooth[i] > smooth[(i + 1) % Bins])
                .OrderByDescending(i => smooth[i]).ToList();
            var used = new HashSet<int>();
            foreach (var a in peaks)
            {
                if (used.Contains(a))
                    continue;
                var b = peaks.Where(p => p != a && !used.Contains(p) && Distance(p, (a + Bins / 2) % Bins) <= formula.PairTolerance)
                    .OrderBy(p => Distance(p, (a + Bins / 2) % Bins)).Cast<int?>().FirstOrDefault();
                if (b == null)
                    continue;
                var pattern = new EnvelPattern(this, smooth, Math.Min(a, b.Value), Math.Max(a, b.Value));
                Combs.Add(pattern);
                // Lesser peaks inside the humps belong to this pattern.
                used.UnionWith(pattern.Bins());
            }
        }

        internal static int Distance(int a, int b)
        {
            var d = Math.Abs(a - b) % Bins;
            return Math.Min(d, Bins - d);
        }

        private static double[] Smooth(double[] data, int window)
        {
            var result = new double[Bins];
            for (int i = 0; i < Bins; i++)
            {
                double sum = 0;
                for (int k = -(window / 2); k <= window / 2; k++)
                    sum += data[(i + k + Bins) % Bins];
                result[i] = sum / (window / 2 * 2 + 1);
            }
            return result;
        }
    }
}
