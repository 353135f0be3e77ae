using System;
using FFT;

namespace RENVITOR.DataReader.Standard
{
    public static class VibrationCalculationTools
    {
        /// <summary>
        /// The one-sided amplitude spectrum of an acceleration waveform sampled at sampleRate (Hz), from the
        /// largest power-of-two prefix of the samples; removeDc first subtracts the mean. Null for fewer than two
        /// samples.
        /// </summary>
        public static VibrationSpectrumSet CalculateSpectrums(float[] samples, float sampleRate, bool removeDc)
        {
            if (samples == null || samples.Length < 2 || sampleRate <= 0)
            {
                return null;
            }
            var n = 1;
            while (n * 2 <= samples.Length)
            {
                n *= 2;
            }
            double mean = 0;
            if (removeDc)
            {
                for (int i = 0; i < n; i++)
                {
                    mean += samples[i];
                }
                mean /= n;
            }
            var data = new Complex[n];
            for (int i = 0; i < n; i++)
            {
                data[i] = new Complex(samples[i] - mean, 0);
            }
            FourierTransform.FFT(data, FourierTransform.Direction.Forward);
            // The forward transform is scaled by 1/n; a sine of amplitude A shows as A/2 in each of its two bins.
            var acceleration = new double[n / 2];
            for (int i = 0; i < acceleration.Length; i++)
            {
                acceleration[i] = i == 0 ? data[0].Magnitude : 2 * data[i].Magnitude;
            }
            return new VibrationSpectrumSet { SpectrumStep = sampleRate / (double)n, Acceleration = acceleration };
        }
    }
}
