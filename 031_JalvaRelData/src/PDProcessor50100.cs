using System;
using System.Collections.Generic;
using System.Numerics;

namespace JalvaRel.Data
{
    /// <summary>
    /// Spectrum of the phase distribution of a PRPD matrix ([phase, amplitude]): a pattern tied to the
    /// mains repeats once (50 Hz) or twice (100 Hz) per period. The distribution is zero-padded to four
    /// times its length, so spectrum bin 4h is harmonic h of the mains frequency.
    /// </summary>
    public static class PDProcessor50100
    {
        private const int Padding = 4;
        private const int Harmonics = 12;
        private const int MinSourceLength = 64;

        public class Result
        {
            /// <summary>
            /// Magnitudes of the padded spectrum, normalised by the number of phase cells.
            /// </summary>
            public double[] Source { get; set; }

            /// <summary>
            /// Complex harmonics 0..12 of the mains frequency, normalised by the number of phase cells.
            /// </summary>
            public Complex[] Components { get; set; }

            /// <summary>
            /// 50 Hz and 100 Hz components as percent of the mean (harmonic 0); 0 when below the
            /// threshold ratio.
            /// </summary>
            public double Percent50 { get; set; }
            public double Percent100 { get; set; }

            /// <summary>
            /// The mains frequency the components refer to, Hz.
            /// </summary>
            public double Freq { get; set; }
        }

        /// <summary>
        /// ProcessMatrix over the phases of the pulses (one cell a degree) at the mains frequency of their device
        /// (50 Hz when it is not known).
        /// </summary>
        public static Result Calculate(IEnumerable<IComplexPulse> pulses, double threshold)
        {
            var distribution = new double[360, 1];
            double frequency = 50;
            foreach (var pulse in pulses)
            {
                var period = pulse.Owner?.Owner?.Period ?? 0;
                if (period > 0)
                    frequency = 1 / period;
                var phase = (int)Math.Floor(pulse.Phase.ShiftPhase(0));
                distribution[Math.Min(phase, 359), 0]++;
            }
            return ProcessMatrix(distribution, frequency, threshold);
        }

        /// <summary>
        /// ProcessMatrix over the cells of a device matrix at the frequency of its collection (50 Hz without one).
        /// </summary>
        public static Result Calculate(IPdMatrix matrix, double threshold)
        {
            var data = new double[Math.Max(matrix.Mx, 1), Math.Max(matrix.My, 1)];
            foreach (var item in matrix.Items)
            {
                if (item.X >= 0 && item.X < matrix.Mx && item.Y >= 0 && item.Y < matrix.My)
                    data[item.X, item.Y] += item.Count;
            }
            return ProcessMatrix(data, matrix.Owner?.Frequency ?? 50, threshold);
        }

        /// <summary>
        /// The same for a pattern of whole pulse counts (PdExpert's TransferMatrix).
        /// </summary>
        public static Result ProcessMatrix(uint[,] matrix, double frequency, double threshold)
        {
            var counts = new double[matrix.GetLength(0), matrix.GetLength(1)];
            for (int i = 0; i < matrix.GetLength(0); i++)
                for (int j = 0; j < matrix.GetLength(1); j++)
                    counts[i, j] = matrix[i, j];
            return ProcessMatrix(counts, frequency, threshold);
        }

        /// <param name="matrix">counts by [phase, amplitude] over one mains period</param>
        /// <param name="frequency">mains frequency in Hz</param>
        /// <param name="threshold">smallest ratio of a component to the mean that counts</param>
        public static Result ProcessMatrix(double[,] matrix, double frequency, double threshold)
        {
            int n = matrix.GetLength(0);
            int w = matrix.GetLength(1);
            var distribution = new double[n];
            for (int i = 0; i < n; i++)
                for (int j = 0; j < w; j++)
                    distribution[i] += matrix[i, j];

            int padded = n * Padding;
            int bins = Math.Max(padded / 2 + 1, MinSourceLength);
            var result = new Result
            {
                Freq = frequency,
                Source = new double[bins],
                Components = new Complex[Harmonics + 1],
            };
            if (n == 0) return result;

            for (int k = 0; k < bins; k++)
            {
                var c = Dft(distribution, k, padded) / n;
                result.Source[k] = c.Magnitude;
                if (k % Padding == 0 && k / Padding <= Harmonics)
                    result.Components[k / Padding] = c;
            }

            var mean = result.Components[0].Magnitude;
            if (mean > 0)
            {
                var r50 = Dft(distribution, Padding * 50.0 / frequency, padded).Magnitude / n / mean;
                var r100 = Dft(distribution, Padding * 100.0 / frequency, padded).Magnitude / n / mean;
                result.Percent50 = r50 >= threshold ? r50 * 100 : 0;
                result.Percent100 = r100 >= threshold ? r100 * 100 : 0;
            }
            return result;
        }

        private static Complex Dft(double[] data, double bin, int length)
        {
            double re = 0, im = 0;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == 0) continue;
                var a = -2 * Math.PI * bin * i / length;
                re += data[i] * Math.Cos(a);
                im += data[i] * Math.Sin(a);
            }
            return new Complex(re, im);
        }
    }
}
