/*
 * Builds symmetric FIR taps by truncating the ideal sinc response, with frequencies scaled to
 * Nyquist; each design sets the centre tap, mirrors every other tap and lets Order pick the length
 * when none is given.
 */
using System;

namespace JalvaRel.Data
{
    /// <summary>
    /// Windowless (sinc) FIR designs of 2 * halforder + 1 taps; cutoffs and sampling rate in Hz.
    /// </summary>
    public static class FirCoefficients
    {
        public static double[] LowPass(double samplingRate, double cutoff, double dcGain = 1.0, int halforder = 0)
        {
            // nu is the cutoff as a fraction of Nyquist: a 1 kHz cutoff at 10 kHz sampling gives
            // 0.2.
            var nu = 2.0 * cutoff / samplingRate;
            // With no given order and nu = 0.2, Order returns ceil(10 / 0.2) = 50, so there are
            // 101 taps.
            halforder = Order(halforder, nu);
            var c = new double[2 * halforder + 1];
            c[halforder] = nu;
            // Tap i sits n = halforder - i from the centre, and c[n + halforder] is its mirror: i
            // = 0 fills both c[0] and c[2 * halforder].
            for (int i = 0, n = halforder; i < halforder; i++, n--)
            {
                var npi = n * Math.PI;
                c[i] = Math.Sin(npi * nu) / npi;
                c[n + halforder] = c[i];
            }
            // Scaling the taps to sum to dcGain makes the gain at zero frequency exactly dcGain
            // despite truncation; a dcGain of zero or less keeps the raw taps.
            if (dcGain > 0)
            {
                double sum = 0;
                foreach (var v in c) sum += v;
                if (sum != 0)
                    for (int i = 0; i < c.Length; i++) c[i] *= dcGain / sum;
            }
            return c;
        }

        public static double[] HighPass(double samplingRate, double cutoff, int halforder = 0)
        {
            var nu = 2.0 * cutoff / samplingRate;
            halforder = Order(halforder, nu);
            var c = new double[2 * halforder + 1];
            // High pass is a unit impulse minus the low pass: the centre is 1 - nu and the other
            // taps are negated.
            c[halforder] = 1 - nu;
            for (int i = 0, n = halforder; i < halforder; i++, n--)
            {
                var npi = n * Math.PI;
                c[i] = -Math.Sin(npi * nu) / npi;
                c[n + halforder] = c[i];
            }
            return c;
        }

        public static double[] BandPass(double samplingRate, double cutoffLow, double cutoffHigh, int halforder = 0)
        {
            var nu1 = 2.0 * cutoffLow / samplingRate;
            var nu2 = 2.0 * cutoffHigh / samplingRate;
            // The length follows the passband width nu2 - nu1, so cutoffLow must be below
            // cutoffHigh unless halforder is given.
            halforder = Order(halforder, nu2 - nu1);
            var c = new double[2 * halforder + 1];
            c[halforder] = nu2 - nu1;
            for (int i = 0, n = halforder; i < halforder; i++, n--)
            {
                var npi = n * Math.PI;
                c[i] = (Math.Sin(npi * nu2) - Math.Sin(npi * nu1)) / npi;
                c[n + halforder] = c[i];
            }
            return c;
        }

        public static double[] BandStop(double samplingRate, double cutoffLow, double cutoffHigh, int halforder = 0)
        {
            var nu1 = 2.0 * cutoffLow / samplingRate;
            var nu2 = 2.0 * cutoffHigh / samplingRate;
            halforder = Order(halforder, nu2 - nu1);
            var c = new double[2 * halforder + 1];
            // Band stop is a unit impulse minus the band pass, so its side taps have the band-pass
            // signs reversed.
            c[halforder] = 1 - (nu2 - nu1);
            for (int i = 0, n = halforder; i < halforder; i++, n--)
            {
                var npi = n * Math.PI;
                c[i] = (Math.Sin(npi * nu1) - Math.Sin(npi * nu2)) / npi;
                c[n + halforder] = c[i];
            }
            return c;
        }

        /// <summary>
        /// Without a given order, about ten periods of the narrowest transition band.
        /// </summary>
        private static int Order(int halforder, double nu)
        {
            if (halforder > 0) return halforder;
            // A width of zero or less throws here instead of dividing by zero.
            if (nu <= 0) throw new ArgumentOutOfRangeException(nameof(nu));
            return (int)Math.Ceiling(10.0 / nu);
        }
    }
}
