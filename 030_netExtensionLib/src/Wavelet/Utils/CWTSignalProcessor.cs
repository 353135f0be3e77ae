using System;
using System.Collections.Generic;
using System.Linq;

namespace netExtensionLib.Wavelet.Utils
{
    /// <summary>
    /// Finds the pulses of a reflectogram form with a continuous wavelet transform (Ricker wavelet, Scales scales from
    /// 1 to 64 samples, geometric). Process transforms the form; the scale that holds the most energy is the
    /// pulses' own (CutOffMatrix), and the transform at that scale, rescaled to the form's amplitude, is the
    /// filtered form whose peaks FindPulses returns. dt is the sample period in ns.
    /// </summary>
    public class CWTSignalProcessor
    {
        public const int Scales = 64;

        /// <summary>
        /// Reflections come back within the double flight of the line even in the slowest cable (short factor 2).
        /// </summary>
        private const double SlowestNsPerMeter = 2 / 0.299792458;

        private readonly double[] _signal;
        private readonly double _dt;
        private double[,] _coefficients;
        private int _scale;

        /// <summary>
        /// removeBaseline takes the mean of the form's first tenth off it first.
        /// </summary>
        public CWTSignalProcessor(double[] signal, double dt, bool removeBaseline)
        {
            _signal = (double[])(signal ?? new double[0]).Clone();
            _dt = dt;
            if (removeBaseline && _signal.Length > 0)
            {
                var head = Math.Max(1, _signal.Length / 10);
                var baseline = _signal.Take(head).Average();
                for (int i = 0; i < _signal.Length; i++)
                    _signal[i] -= baseline;
            }
        }

        /// <summary>
        /// The scale index (0 .. Scales - 1) of the pulses; valid after Process.
        /// </summary>
        public double CutOffMatrix => _scale;

        public void Process()
        {
            int n = _signal.Length;
            _coefficients = new double[n, Scales];
            var energy = new double[Scales];
            for (int s = 0; s < Scales; s++)
            {
                var width = Width(s);
                var half = (int)Math.Ceiling(4 * width);
                var kernel = new double[2 * half + 1];
                for (int k = -half; k <= half; k++)
                {
                    var t = k / width;
                    kernel[k + half] = (1 - t * t) * Math.Exp(-t * t / 2) / Math.Sqrt(width);
                }
                for (int i = 0; i < n; i++)
                {
                    double sum = 0;
                    for (int k = Math.Max(-half, -i); k <= half && i + k < n; k++)
                        sum += _signal[i + k] * kernel[k + half];
                    _coefficients[i, s] = sum;
                    energy[s] += sum * sum;
                }
            }
            _scale = n == 0 ? 0 : Array.IndexOf(energy, energy.Max());
        }

        public CWTResult Forward()
        {
            if (_coefficients == null)
                Process();
            int n = _coefficients.GetLength(0);
            var magnitude = new double[n, Scales];
            for (int i = 0; i < n; i++)
                for (int s = 0; s < Scales; s++)
                    magnitude[i, s] = Math.Abs(_coefficients[i, s]);
            return new CWTResult(magnitude);
        }

        public List<PulseSubdvisionResult> FindPulses(out double[] filtered, double dt, double lineLength)
        {
            return FindPulses(out filtered, dt, lineLength, null, false);
        }

        /// <summary>
        /// The peaks of the filtered form that stand out of its noise (5 times its median deviation, and a tenth of
        /// its largest peak), at least minDistance samples apart (null: twice the pulse scale), up to the double
        /// flight of lineLength (m) after the main pulse. afterMainOnly drops the peaks before the main pulse.
        /// </summary>
        public List<PulseSubdvisionResult> FindPulses(out double[] filtered, double dt, double lineLength, int? minDistance, bool afterMainOnly)
        {
            if (_coefficients == null)
                Process();
            int n = _signal.Length;
            filtered = new double[n];
            var result = new List<PulseSubdvisionResult>();
            if (n == 0)
                return result;
            var column = Enumerable.Range(0, n).Select(i => _coefficients[i, _scale]).ToArray();
            var gain = column.Max(Math.Abs) == 0 ? 0 : _signal.Max(Math.Abs) / column.Max(Math.Abs);
            for (int i = 0; i < n; i++)
                filtered[i] = column[i] * gain;
            var magnitudes = filtered.Select(Math.Abs).ToArray();
            var median = magnitudes.OrderBy(v => v).ElementAt(n / 2);
            var deviation = magnitudes.Select(v => Math.Abs(v - median)).OrderBy(v => v).ElementAt(n / 2);
            var threshold = Math.Max(median + 5 * deviation, 0.1 * magnitudes.Max());
            var distance = Math.Max(1, minDistance ?? (int)Math.Ceiling(2 * Width(_scale)));
            var peaks = new List<int>();
            for (int i = 0; i < n; i++)
            {
                if (magnitudes[i] < threshold || magnitudes[i] == 0)
                    continue;
                bool isPeak = true;
                for (int k = Math.Max(0, i - distance); k <= Math.Min(n - 1, i + distance) && isPeak; k++)
                {
                    // The first of equal neighbours stands for them.
                    isPeak = magnitudes[k] < magnitudes[i] || (magnitudes[k] == magnitudes[i] && k >= i);
                }
                if (isPeak)
                    peaks.Add(i);
            }
            if (peaks.Count == 0)
                return result;
            var main = peaks.OrderByDescending(p => magnitudes[p]).First();
            var period = dt > 0 ? dt : _dt;
            var last = main + (period > 0 ? 2 * lineLength * SlowestNsPerMeter / period : n);
            foreach (var p in peaks.Where(p => p <= last && (!afterMainOnly || p >= main)))
            {
                double time = p;
                if (p > 0 && p < n - 1)
                {
                    double a = magnitudes[p - 1], b = magnitudes[p], c = magnitudes[p + 1];
                    var denominator = a - 2 * b + c;
                    if (denominator != 0)
                        time += 0.5 * (a - c) / denominator;
                }
                result.Add(new PulseSubdvisionResult { ActualTime = time, Magnitude = filtered[p], IsMainCluster = p == main });
            }
            return result;
        }

        /// <summary>
        /// Width in samples of scale index s: 1 .. 64, geometric.
        /// </summary>
        private static double Width(int s) => Math.Pow(64, (double)s / (Scales - 1));
    }
}
