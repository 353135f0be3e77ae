using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using JalvaRel.Configuration.Plugins;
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

        private static readonly object bufferLock = new object();
        private static IntPtr buffer;

        /// <summary>
        /// The setup library's tap callback (SerupIhm.RegisterFirCallbacks): filter type (FirFilterType) and cutoffs
        /// f1, f2 in MHz give the 13 taps and DCGain = exponent - 15, flagged (CalculationError 1) above 3. Type 0,
        /// or no filter from the settings, gives the single centre tap 32767 with DCGain 0, flagged unless type 0.
        /// The result lies in one unmanaged buffer kept for the process, since the native side reads it after the
        /// call returns; each call overwrites it.
        /// </summary>
        public static IntPtr Callback(int filterType, double f1, double f2)
        {
            var filt = CalculateFilterTaps(filterType, f1, f2);
            lock (bufferLock)
            {
                if (buffer == IntPtr.Zero)
                    buffer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(stFilterParameters)));
                Marshal.StructureToPtr(filt, buffer, false);
                return buffer;
            }
        }

        private static stFilterParameters CalculateFilterTaps(int filterType, double f1, double f2)
        {
            var filt = new stFilterParameters { Taps = new short[13] };
            Tuple<short[], int> coefs = null;
            if (filterType != 0)
            {
                try
                {
                    coefs = ComputeInteger(new FirFilterSettings { Type = (FirFilterType)filterType, CutoffLowMhz = f1, CutoffHighMhz = f2 });
                }
                catch
                {
                    coefs = null;
                }
                if (coefs == null || coefs.Item1.Length != filt.Taps.Length)
                {
                    coefs = null;
                    filt.CalculationError = 1;
                }
            }
            if (coefs == null)
            {
                filt.Taps[filt.Taps.Length / 2] = short.MaxValue;
                return filt;
            }
            filt.Taps = coefs.Item1;
            filt.DCGain = unchecked((ushort)(coefs.Item2 - 15));
            if (filt.DCGain > 3)
                filt.CalculationError = 1;
            return filt;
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
