using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A pattern of an envelope: hump A at bin A and hump B at bin B, half a period later. A hump spans
    /// the bins around its peak where the smoothed envelope stays above half the peak, at most 45° to
    /// either side.
    /// </summary>
    public class EnvelPattern
    {
        private readonly int[] _binsA;
        private readonly int[] _binsB;

        internal EnvelPattern(Envel parent, double[] smooth, int a, int b)
        {
            Parent = parent;
            A = a;
            B = b;
            _binsA = Hump(smooth, a);
            _binsB = Hump(smooth, b);
            AmpA = parent.Data[a];
            AmpB = parent.Data[b];
            PowerA = _binsA.Sum(i => parent.Data[i]);
            PowerB = _binsB.Sum(i => parent.Data[i]);
            PeakA = CountPeaks(parent.Data, _binsA);
            PeakB = CountPeaks(parent.Data, _binsB);
            AngleSlopeA1 = Slope(parent.Data, _binsA.First(), a);
            AngleSlopeA2 = Slope(parent.Data, _binsA.Last(), a);
            AngleSlopeB1 = Slope(parent.Data, _binsB.First(), b);
            AngleSlopeB2 = Slope(parent.Data, _binsB.Last(), b);
        }

        public Envel Parent { get; }

        /// <summary>Peak bins of the humps.</summary>
        public int A { get; }
        public int B { get; }

        public double AmpA { get; }
        public double AmpB { get; }
        public double Amp => Math.Max(AmpA, AmpB);
        public double PowerA { get; }
        public double PowerB { get; }
        public double Power => PowerA + PowerB;

        /// <summary>Hump widths, degrees.</summary>
        public double WidthA => _binsA.Length * Envel.BinDegrees;
        public double WidthB => _binsB.Length * Envel.BinDegrees;

        /// <summary>Local maxima of the raw envelope inside each hump.</summary>
        public int PeakA { get; }
        public int PeakB { get; }
        public int MaxPeakCount => Math.Max(PeakA, PeakB);

        /// <summary>Start of hump A and end of hump B, degrees.</summary>
        public double PhaseMin => _binsA.First() * Envel.BinDegrees;
        public double PhaseMax => (_binsB.Last() + 1) * Envel.BinDegrees;

        public double Min2Max => Math.Max(PowerA, PowerB) > 0 ? Math.Min(PowerA, PowerB) / Math.Max(PowerA, PowerB) : 0;
        public bool ABigger => PowerA > PowerB;

        /// <summary>Rising (1) and falling (2) edge slopes of the humps, degrees of arc over the bins.</summary>
        public double AngleSlopeA1 { get; }
        public double AngleSlopeA2 { get; }
        public double AngleSlopeB1 { get; }
        public double AngleSlopeB2 { get; }

        public bool IsMarkedAsNoise { get; set; }

        /// <summary>
        /// Share of the channel's envelope the pattern holds.
        /// </summary>
        public double CalculateEnergy() => Parent.SumEnv > 0 ? Power / Parent.SumEnv : 0;

        /// <summary>
        /// log2(PowerA / PowerB) rounded and kept within -2..2.
        /// </summary>
        public int GetRatioGroup()
        {
            if (PowerA <= 0 || PowerB <= 0)
                return PowerA > PowerB ? 2 : -2;
            return Math.Max(-2, Math.Min(2, (int)Math.Round(Math.Log(PowerA / PowerB, 2))));
        }

        /// <summary>
        /// Phase relation of two patterns in thirds of a period: 0 in phase, 1 and 2 shifted by 120°
        /// and 240° (another phase of a three-phase system).
        /// </summary>
        public static int PhaseGroup(EnvelPattern a, EnvelPattern b)
        {
            var shift = ((b.A - a.A) % Envel.Bins + Envel.Bins) % Envel.Bins;
            return (int)Math.Round(shift / (Envel.Bins / 3.0)) % 3;
        }

        /// <summary>
        /// The common ratio group of two patterns; null when they differ.
        /// </summary>
        public static int? CombinedRatioGroup(EnvelPattern a, EnvelPattern b)
        {
            var ra = a.GetRatioGroup();
            return ra == b.GetRatioGroup() ? ra : null;
        }

        internal IEnumerable<int> Bins() => _binsA.Concat(_binsB);

        public override string ToString() => $"{PhaseMin:0}-{PhaseMax:0}° ({Power:0.#})";

        private static int[] Hump(double[] smooth, int peak)
        {
            var half = smooth[peak] / 2;
            int from = peak, to = peak;
            while (Envel.Distance(from - 1, peak) <= Envel.Bins / 8 && smooth[(from - 1 + Envel.Bins) % Envel.Bins] > half)
                from--;
            while (Envel.Distance(to + 1, peak) <= Envel.Bins / 8 && smooth[(to + 1) % Envel.Bins] > half)
                to++;
            return Enumerable.Range(from, to - from + 1).Select(i => (i + Envel.Bins) % Envel.Bins).ToArray();
        }

        private static int CountPeaks(double[] data, int[] bins)
        {
            int count = 0;
            for (int k = 0; k < bins.Length; k++)
            {
                var v = data[bins[k]];
                if (v > 0 && v >= data[(bins[k] + Envel.Bins - 1) % Envel.Bins] && v > data[(bins[k] + 1) % Envel.Bins])
                    count++;
            }
            return count;
        }

        private static double Slope(double[] data, int edge, int peak)
        {
            var run = Math.Max(1, Envel.Distance(edge, peak)) * Envel.BinDegrees;
            return Math.Atan2(data[peak] - data[edge], run) * 180 / Math.PI;
        }
    }
}
