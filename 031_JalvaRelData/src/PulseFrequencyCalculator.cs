using System;
using FFT;

namespace JalvaRel.Data
{
    public static class PulseFrequencyCalculator
    {
        /// <summary>
        /// The main frequency of a pulse form in MHz: the peak of its spectrum (Hann window, padded to a power of two),
        /// refined between the neighbouring bins. dt is the sample period in ns; removeMean takes the form's mean
        /// off first. NaN for fewer than 4 samples or a flat form.
        /// </summary>
        public static double GetFrequencyMhz(double[] signal, double dt, bool removeMean)
        {
            if (signal == null || signal.Length < 4 || dt <= 0)
                return double.NaN;
            double mean = 0;
            if (removeMean)
            {
                foreach (var v in signal)
                    mean += v;
                mean /= signal.Length;
            }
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
            int peak = 0;
            for (int k = 1; k < n / 2; k++)
            {
                if (data[k].Magnitude > data[peak].Magnitude)
                    peak = k;
            }
            if (data[peak].Magnitude == 0)
                return double.NaN;
            double bin = peak;
            if (peak > 0 && peak < n / 2 - 1)
            {
                double a = data[peak - 1].Magnitude, b = data[peak].Magnitude, c = data[peak + 1].Magnitude;
                var denominator = a - 2 * b + c;
                if (denominator != 0)
                    bin += 0.5 * (a - c) / denominator;
            }
            // bin / (n * dt ns) is in GHz.
            return bin / (n * dt) * 1000;
        }
    }
}
