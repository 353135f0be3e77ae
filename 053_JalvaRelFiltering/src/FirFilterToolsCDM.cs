using System;
using System.Linq;
using System.Threading.Tasks;
using JalvaRel.Data;
using JalvaRel.Devices.TDMM4V3;

namespace JalvaRel.Filtering
{
    /// <summary>
    /// FIR taps for the TDR channel of the CDM-6/15/30/45 (sampled at SAMPLINGRATE): the symmetric filter of
    /// 2 * HALFORDER + 1 taps in 16-bit fixed point with its gain exponent.
    /// </summary>
    public static class FirFilterToolsCDM
    {
        public static int HALFORDER = 6;

        public const double SAMPLINGRATE = 100e+6;

        /// <summary>
        /// The taps and the exponent i of the scale 2^i they were multiplied by (the largest that keeps every tap
        /// within 16 bits); null when the settings give no filter (None, a cutoff past half the sampling rate, a band
        /// upside down) or the taps are not 2 * HALFORDER + 1.
        /// </summary>
        public static async Task<Tuple<short[], int>> ComputeIntegerAsync(FirFilterSettings settings)
        {
            try
            {
                var result = await Task.Run(() => ComputeInteger(settings));
                return result != null && result.Item1.Length == 2 * HALFORDER + 1 ? result : null;
            }
            catch
            {
                return null;
            }
        }

        private static double[] Compute(FirFilterSettings settings)
        {
            double low = settings.CutoffLow, high = settings.CutoffHigh;
            switch (settings.Type)
            {
                case FirFilterType.LowPass:
                    return high > SAMPLINGRATE / 2 ? null : FirCoefficients.LowPass(SAMPLINGRATE, high, 1, HALFORDER);
                case FirFilterType.HighPass:
                    return low > SAMPLINGRATE / 2 ? null : FirCoefficients.HighPass(SAMPLINGRATE, low, HALFORDER);
                case FirFilterType.BandPass:
                    return low > high || high > SAMPLINGRATE / 2 ? null : FirCoefficients.BandPass(SAMPLINGRATE, low, high, HALFORDER);
                case FirFilterType.BandStop:
                    return low > high || high > SAMPLINGRATE / 2 ? null : FirCoefficients.BandStop(SAMPLINGRATE, low, high, HALFORDER);
                default:
                    return null;
            }
        }

        private static Tuple<short[], int> ComputeInteger(FirFilterSettings settings)
        {
            var taps = Compute(settings);
            if (taps == null || taps.Length == 0)
                return null;
            var max = taps.Max(t => Math.Abs(t));
            var gain = 0;
            while (gain < 30 && Math.Pow(2, gain + 1) * max <= short.MaxValue)
                gain++;
            var scale = Math.Pow(2, gain);
            return new Tuple<short[], int>(taps.Select(t => (short)(Math.Sign(t) * Math.Round(Math.Abs(t) * scale))).ToArray(), gain);
        }
    }
}
