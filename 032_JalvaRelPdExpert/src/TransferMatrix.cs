using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A PRPD pattern handed to the classifiers: pulse counts by [phase, amplitude], the phase axis
    /// spanning one mains period (0..360 degrees) and the amplitude axis spanning Min..Max.
    /// </summary>
    public class TransferMatrix
    {
        /// <summary>Pulse counts by [phase, amplitude].</summary>
        public uint[,] Matrix { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public bool IsHf { get; set; }

        /// <summary>Measurement length in seconds.</summary>
        public double Duration { get; set; }

        /// <summary>Noise (filter) level in amplitude units; NaN when unknown.</summary>
        public double FilterLevel { get; set; } = double.NaN;

        /// <summary>The device matrix this pattern was made from, if any.</summary>
        public IPdMatrix Source { get; set; }

        public int GetCount()
        {
            long sum = 0;
            foreach (var v in Matrix)
                sum += v;
            return (int)sum;
        }

        /// <summary>
        /// Removes the noise band: from the bottom up, amplitude rows with pulses in more than half of
        /// the phase cells (noise has no phase position) are cleared, and FilterLevel becomes the
        /// amplitude above the last of them. Stops at the first row that is not noise.
        /// </summary>
        public void Filter()
        {
            int mx = Matrix.GetLength(0), my = Matrix.GetLength(1);
            for (int j = 0; j < my; j++)
            {
                int filled = 0;
                for (int i = 0; i < mx; i++)
                    if (Matrix[i, j] > 0)
                        filled++;
                if (filled * 2 <= mx)
                    break;
                for (int i = 0; i < mx; i++)
                    Matrix[i, j] = 0;
                FilterLevel = PDMatrix.Scale(j + 1, 0, Math.Max(1, my - 1), Min, Max);
            }
        }

        /// <summary>
        /// Resamples a device matrix (Mx phase cells by My amplitude cells) onto mx by my cells.
        /// A null matrix gives null.
        /// </summary>
        public static TransferMatrix Convert(IPdMatrix matrix, int mx, int my, bool useFilters)
        {
            if (matrix == null)
                return null;

            var result = new TransferMatrix
            {
                Matrix = new uint[mx, my],
                Min = matrix.MinAmp,
                Max = matrix.MaxAmp,
                IsHf = matrix.IsHf,
                Duration = matrix.MeasurementLenght,
                Source = matrix,
            };
            foreach (var item in matrix.Items)
            {
                var x = (int)Math.Round(PDMatrix.Scale(item.X, 0, Math.Max(1, matrix.Mx - 1), 0, mx - 1));
                var y = (int)Math.Round(PDMatrix.Scale(item.Y, 0, Math.Max(1, matrix.My - 1), 0, my - 1));
                if (x < 0 || x >= mx || y < 0 || y >= my)
                    continue;
                result.Matrix[x, y] += (uint)Math.Max(0, item.Count);
            }
            return result;
        }

        /// <summary>
        /// Builds the pattern of a channel's pulses. With useFilters only the pulses the filters
        /// accept are counted; otherwise all but side pulses. A null channel gives null.
        /// </summary>
        public static TransferMatrix Convert(PdChannel<IComplexPulse> channel, int mx, int my, bool useFilters)
        {
            if (channel == null)
                return null;
            var pulses = useFilters ? channel.Where(p => p.CanUsePulse()) : channel.Where(p => p.FilterState != FilterState.Side);
            return FromPulses(pulses.ToArray(), channel.IsHF, mx, my, channel.Owner?.Period ?? 0);
        }

        /// <summary>
        /// Counts pulses into mx phase cells by my amplitude cells between the smallest and largest
        /// amplitude. The duration is the time span of the pulses plus one mains period.
        /// </summary>
        internal static TransferMatrix FromPulses(IReadOnlyCollection<IComplexPulse> pulses, bool isHf, int mx, int my, double period)
        {
            var result = new TransferMatrix { Matrix = new uint[mx, my], IsHf = isHf };
            if (pulses.Count == 0)
                return result;

            result.Min = pulses.Min(p => p.ActualAmplitude);
            result.Max = pulses.Max(p => p.ActualAmplitude);
            if (result.Max <= result.Min)
                result.Max = result.Min + 1;
            result.Duration = (pulses.Max(p => p.ActualTimeOfArrival) - pulses.Min(p => p.ActualTimeOfArrival)) / 1000 + period;

            foreach (var p in pulses)
            {
                var phase = p.Phase % 360;
                if (phase < 0) phase += 360;
                var x = (int)Math.Round(PDMatrix.Scale(phase, 0, 360, 0, mx - 1));
                var y = (int)Math.Round(PDMatrix.Scale(p.ActualAmplitude, result.Min, result.Max, 0, my - 1));
                result.Matrix[x, y]++;
            }
            return result;
        }

        /// <summary>
        /// Folds a bipolar pattern (Min below 0 and Max above 0) onto absolute amplitudes
        /// 0..max(|Min|, |Max|). Any other pattern is returned as it is.
        /// </summary>
        public static TransferMatrix ToUnipolar(TransferMatrix source)
        {
            if (!(source.Min < 0 && source.Max > 0))
                return source;

            var h = source.Matrix.GetLength(0);
            var w = source.Matrix.GetLength(1);
            var max = Math.Max(-source.Min, source.Max);
            var result = new TransferMatrix
            {
                Matrix = new uint[h, w],
                Min = 0,
                Max = max,
                IsHf = source.IsHf,
                Duration = source.Duration,
                FilterLevel = source.FilterLevel,
                Source = source.Source,
            };
            for (int i = 0; i < h; i++)
                for (int j = 0; j < w; j++)
                {
                    if (source.Matrix[i, j] == 0) continue;
                    var amp = Math.Abs(PDMatrix.Scale(j, 0, w - 1, source.Min, source.Max));
                    var nj = (int)Math.Round(PDMatrix.Scale(amp, 0, max, 0, w - 1));
                    result.Matrix[i, nj] += source.Matrix[i, j];
                }
            return result;
        }
    }
}
