/*
 * Checks that the Fourier spectrum and the continuous wavelet transform of one SpectrumModel both
 * find the frequency of a pure sine, with the spectrum checked exactly and the wavelet only within
 * a range.
 */
using System;
using System.Linq;
using Xunit;

namespace JalvaRel.Data.Tests
{
    public class SpectrumTests
    {
        [Fact]
        public void SpectrumAndWaveletFindTheFrequencyOfTheForm()
        {
            // A sine of 1 mV at 1.953125 MHz (bin 25 of 512 samples 25 ns apart), shown in mV.
            var model = new SpectrumModel
            {
                Dt = 25, AmpFactor = 1000,
                Waveform = Enumerable.Range(0, 512).Select(i => 0.001 * Math.Sin(2 * Math.PI * 1.953125e6 * i * 25e-9)).ToArray()
            };

            var spectrum = PulseSpecrumTools.GetSpectrum(model);
            Assert.Equal(1.953125, spectrum.MaxMHZ, 6);
            // Only the first 256 bins, up to half the sampling rate, are searched: the 1 mV peak
            // times AmpFactor 1000 reads 1.0.
            Assert.Equal(1.0, spectrum.Result.Take(256).Max(), 6);

            var cwt = PulseSpecrumTools.GetCWT(model);
            // The first dimension of the wavelet matrix matches the 512 input samples.
            Assert.Equal(512, cwt.Matrix.GetLength(0));
            Assert.InRange(cwt.MaxMHZ, 1.6, 2.3);
        }
    }
}
