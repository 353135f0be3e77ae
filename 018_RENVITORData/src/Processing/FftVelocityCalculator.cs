/*
 * Estimates a velocity RMS from a waveform's samples in the frequency domain. CalculateVelocityRms
 * resizes the series to a power-of-two length and can multiply it by a Hamming window, cached per
 * length. It then runs a forward FFT and divides each bin's scaled magnitude by 2π times its
 * frequency. VelocityRms sums the resulting spectrum over a frequency band. Any exception along
 * the way yields NaN instead of propagating.
 */
using System;
using System.Collections.Concurrent;

namespace RENVITOR.Data.Processing
{
    public static class FftVelocityCalculator
    {
        /// <summary>
        /// Hamming windows keyed by length and shared by all threads. Two concurrent callers may
        /// each build the same window and only the first TryAdd is kept, which changes nothing
        /// since both arrays hold equal values.
        /// </summary>
        private static ConcurrentDictionary<int, float[]> Windows { get; } = new ConcurrentDictionary<int, float[]>();
        #region Funcs
        const double WA0 = 0.53836;
        const double WA1 = (1.0 - WA0);
        const double WINDOWFACTOR = 1.8574931272754291;//汉明窗校正系数  

        /// <summary>
        /// 生成汉明窗  
        /// </summary>
        /// <param name="len">窗长度</param>
        /// <returns></returns>
        static float[] HammingWindow(int len)
        {
            float[] ret = new float[len];
            for (int i = 0; i < ret.Length; i++)
            {
                // Dividing by len rather than len - 1 means the last point does not come back to
                // the first point's value.
                ret[i] = (float)(WA0 - WA1 * Math.Cos(2 * Math.PI * i / ret.Length));
            }
            return ret;
        }

        static bool IsPowerOfTwo(int x)
        {
            // x & (x - 1) clears the lowest set bit, leaving zero only when exactly one bit was
            // set; zero itself is ruled out explicitly.
            return (x != 0) && ((x & (x - 1)) == 0);
        }

        //  Find the nearest power of 2 to the given number.
        static int NearestPowerOfTwo(int n)
        {
            // Spreading the top bit of n - 1 downward and adding one gives v, the smallest power
            // of two at or above n; x is the one below it, and ties go to v. For n = 1000, v =
            // 1024 and x = 512, and 24 <= 488 returns 1024. For n = 700, 324 > 188 returns 512.
            int v = n;
            v--;
            v |= v >> 1;
            v |= v >> 2;
            v |= v >> 4;
            v |= v >> 8;
            v |= v >> 16;
            v++;

            int x = v >> 1;

            if (v - n <= n - x)
            {
                return v;
            }
            else
            {
                return x;
            }
        }

        /// <summary>
        /// 计算波形速度有效值
        /// </summary>
        /// <param name="signal"></param>
        /// <param name="useHammingWindow"></param>
        /// <returns></returns>
        public static double CalculateVelocityRms(IWaveform signal, bool useHammingWindow)
        {
            try
            {
                float[] series = signal.Samples;
                FFT.Complex[] wave;

                //  2, 4, 8, 16, 32, 64, etc. are power of 2. We need it to be.
                if (IsPowerOfTwo(series.Length))
                {
                    wave = new FFT.Complex[series.Length];
                }
                else
                {
                    // When the length rounds down, trailing samples are dropped. When it rounds
                    // up, the loops below refill the extra slots from the start of the series
                    // through i % series.Length.
                    wave = new FFT.Complex[NearestPowerOfTwo(series.Length)];
                }
                if (useHammingWindow)
                {
                    float[] win;
                    if (!Windows.TryGetValue(wave.Length, out win))
                    {
                        //加窗
                        win = HammingWindow(wave.Length);
                        Windows.TryAdd(wave.Length, win);
                    }

                    for (int i = 0; i < wave.Length; i++)
                    {
                        wave[i] = new FFT.Complex(series[i % series.Length] * win[i], 0);
                    }
                }
                else
                {
                    for (int i = 0; i < wave.Length; i++)
                    {
                        wave[i] = new FFT.Complex(series[i % series.Length] * 1.0f, 0);
                    }
                }


                FFT.FourierTransform.FFT(wave, FFT.FourierTransform.Direction.Forward);

                double[] spectre = new double[wave.Length];
                double factor = useHammingWindow ? WINDOWFACTOR : 1.0;  //窗校正系数

                // Bin spacing comes from the resized length: a sampling rate of 2048 over 1024
                // points gives 2 Hz per bin.
                var df = (double)signal.SamplingRate / spectre.Length;
                for (int n = 0; n < wave.Length; n++)
                {
                    // The magnitude is doubled, scaled by WINDOWFACTOR when windowed, multiplied
                    // by 1000, then divided by 2π·f, which integrates the bin once. Bin 0 divides
                    // by zero, but VelocityRms never reads it because its frequency 0 lies below
                    // the band start.
                    spectre[n] = ((wave[n].Magnitude * 2) * factor) * 1000 / (2 * Math.PI * (df * n));
                }

                return VelocityRms(spectre, df);
            }
            catch
            {
                // A null signal, null samples or a failure inside the FFT all end here as NaN.
                return double.NaN;
            }
        }

        //计算有效值（RMS）
        private static double VelocityRms(
            double[] spec,
            double step,
            double minFreq = 8,
            double maxFreq = 1005)
        {
            // Sums the squares of the bins whose frequency i·step lies in [minFreq, maxFreq], both
            // ends included; with a step of 2 that is bins 4 through 502. Halving before the
            // square root turns peak amplitudes into RMS, since a sinusoid of amplitude A has RMS
            // A/√2.
            var sum = 0.0;
            var count = 0;

            for (var i = 0; i < spec.Length; i++)
            {
                var x = i * step;

                if (minFreq <= x && x <= maxFreq) //8Hz~1000Hz进行积分
                {
                    sum += System.Math.Pow(spec[i], 2);
                    count++;
                }
            }
            return Math.Sqrt((double)sum / 2);
        }
        #endregion
    }
}
