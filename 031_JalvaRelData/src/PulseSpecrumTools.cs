using System;
using System.Linq;
using System.Threading.Tasks;
using FFT;

namespace JalvaRel.Data
{
    /// <summary>
    /// Spectrum of a pulse form: the single-sided amplitude spectrum by FFT (the form zero-padded to a power of two)
    /// and a Morlet continuous wavelet transform (w0 = 6) over Scales scales a = 2(k + 1) samples, k = 0..Scales-1,
    /// whose pseudo-frequency is Fc / (a·dt) with Fc = w0 / 2pi. dt is in ns, frequencies in MHz.
    /// </summary>
    public class PulseSpecrumTools
    {
        private const double W0 = 6.0;
        private static readonly double Fc = W0 / (2 * Math.PI);

        public const int Scales = 64;

        public static PulseSpecrumTools Current { get; } = new PulseSpecrumTools();

        public class SpectrumResult
        {
            /// <summary>
            /// Amplitude of each frequency bin (the first half holds the positive frequencies).
            /// </summary>
            public double[] Result { get; set; }

            /// <summary>
            /// Width of a bin, Hz.
            /// </summary>
            public double Step { get; set; }

            /// <summary>
            /// Frequency of the largest component (DC left out), MHz.
            /// </summary>
            public double MaxMHZ { get; set; }
        }

        public class CwtResult
        {
            /// <summary>
            /// Magnitude of the transform by sample (first index) and scale (second index, highest frequency first).
            /// </summary>
            public double[,] Matrix { get; set; }

            /// <summary>
            /// Range of the scale axis: 0..Scales, converted to MHz with GetFreq.
            /// </summary>
            public double FMin { get; set; }

            public double FMax { get; set; }

            /// <summary>
            /// Pseudo-frequency of the scale with the most energy, MHz.
            /// </summary>
            public double MaxMHZ { get; set; }
        }

        public Task<SpectrumResult> GetSpectrumAsync(SpectrumModel model)
        {
            return Task.Run(() => GetSpectrum(model));
        }

        public Task<CwtResult> GetCWTAsync(SpectrumModel model)
        {
            return Task.Run(() => GetCWT(model));
        }

        public static SpectrumResult GetSpectrum(SpectrumModel model)
        {
            var source = model.Waveform ?? new double[0];
            var n = 1;
            while (n < source.Length)
                n <<= 1;
            var data = new Complex[n];
            for (int i = 0; i < source.Length; i++)
                data[i] = new Complex(source[i] * model.AmpFactor, 0);
            FourierTransform.FFT(data, FourierTransform.Direction.Forward);
            // The forward transform is scaled by 1/n; the positive bins count twice in a single-sided spectrum.
            var result = data.Select((c, i) => i == 0 ? c.Magnitude : 2 * c.Magnitude).ToArray();
            var step = 1.0 / (n * model.Dt * 1e-9);
            var max = 1;
            for (int i = 2; i < n / 2; i++)
                if (result[i] > result[max])
                    max = i;
            return new SpectrumResult { Result = result, Step = step, MaxMHZ = n > 2 ? max * step / 1e6 : 0 };
        }

        public static CwtResult GetCWT(SpectrumModel model)
        {
            var source = (model.Waveform ?? new double[0]).Select(v => v * model.AmpFactor).ToArray();
            var matrix = new double[source.Length, Scales];
            var energy = new double[Scales];
            for (int k = 0; k < Scales; k++)
            {
                var a = 2.0 * (k + 1);
                var half = (int)Math.Ceiling(4 * a);
                for (int t = 0; t < source.Length; t++)
                {
                    double re = 0, im = 0;
                    for (int j = Math.Max(0, t - half); j <= Math.Min(source.Length - 1, t + half); j++)
                    {
                        var u = (j - t) / a;
                        var g = Math.Exp(-u * u / 2);
                        re += source[j] * g * Math.Cos(W0 * u);
                        im -= source[j] * g * Math.Sin(W0 * u);
                    }
                    var magnitude = Math.Sqrt(re * re + im * im) / Math.Sqrt(a);
                    matrix[t, k] = magnitude;
                    energy[k] += magnitude * magnitude;
                }
            }
            var best = 0;
            for (int k = 1; k < Scales; k++)
                if (energy[k] > energy[best])
                    best = k;
            return new CwtResult { Matrix = matrix, FMin = 0, FMax = Scales, MaxMHZ = GetFreq(best, model.Dt) };
        }

        /// <summary>
        /// Pseudo-frequency (MHz) of scale index (0 the highest frequency) for samples dt ns apart.
        /// </summary>
        public static double GetFreq(double index, double dt)
        {
            return Fc / (2.0 * (index + 1) * dt) * 1000;
        }

        /// <summary>
        /// Maps value from min..max onto minScale..maxScale linearly, clamped to that range (minScale when
        /// min equals max).
        /// </summary>
        public static double Scale(double value, double min, double max, double minScale, double maxScale)
        {
            return SimplePDMatrix.Scale(value, min, max, minScale, maxScale);
        }
    }
}
