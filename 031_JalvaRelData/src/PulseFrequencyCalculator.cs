using System;
using System.Linq;
using FFT;

namespace JalvaRel.Data
{
    public static class PulseFrequencyCalculator
    {
        /// <summary>
        /// The main frequency of a pulse form in MHz: the energy-weighted mean frequency of its spectrum (Hann window,
        /// padded to a power of two), so a damped oscillation gives its own frequency and a single hump about the
        /// inverse of its length. dt is the sample period in ns; removeMean takes the form's mean off first. NaN for
        /// fewer than 4 samples or a flat form.
        /// </summary>
        public static double GetFrequencyMhz(double[] signal, double dt, bool removeMean)
        {
            if (signal == null || signal.Length < 4 || dt <= 0)
                return double.NaN;
            double mean = removeMean ? signal.Average() : 0;
            int n = 1;
            while (n < signal.Length)
                n <<= 1;
            var data = new Complex[n];
            for (int i = 0; i < signal.Length; i++)
            {
                var window = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (signal.Length - 1));
                data[i] = new Complex((signal[i] - mean) * window, 0);
            }
            FourierTransform.FFT(data, FourierTransform.Direction.Forward);
            double energy = 0, weighted = 0;
            for (int k = 1; k < n / 2; k++)
            {
                var e = data[k].Magnitude * data[k].Magnitude;
                energy += e;
                weighted += k * e;
            }
            if (energy == 0)
                return double.NaN;
            // A bin k stands for k / (n * dt ns), in GHz.
            return weighted / energy / (n * dt) * 1000;
        }
    }
}
