using System;

namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// Feature values of an acoustic signal: peak, RMS, and the level of its mains-frequency
    /// (50 Hz) and double-frequency (100 Hz) components.
    /// </summary>
    public static class AdditionalPrpdParamCalculator
    {
        public class Result
        {
            public double Peak { get; set; }
            public double Rms { get; set; }
            public double P50 { get; set; }
            public double P100 { get; set; }
        }

        /// <summary>
        /// Peak and RMS over all cells; P50 and P100 are the amplitudes of the first and second
        /// harmonic of the mean phase profile. Empty cells (NaN) count as 0.
        /// </summary>
        public static Result Calculate(TransportMatrix matrix)
        {
            var result = new Result();
            var prps = matrix?.Prps;
            if (prps == null || prps.Length == 0)
                return result;
            var periods = prps.GetLength(0);
            var bins = prps.GetLength(1);
            var profile = new double[bins];
            var sum2 = 0.0;
            for (var p = 0; p < periods; p++)
            {
                for (var b = 0; b < bins; b++)
                {
                    var v = float.IsNaN(prps[p, b]) ? 0 : prps[p, b];
                    result.Peak = Math.Max(result.Peak, Math.Abs(v));
                    sum2 += v * v;
                    profile[b] += v / periods;
                }
            }
            result.Rms = Math.Sqrt(sum2 / prps.Length);
            result.P50 = Harmonic(profile, 1);
            result.P100 = Harmonic(profile, 2);
            return result;
        }

        private static double Harmonic(double[] profile, int h)
        {
            double re = 0, im = 0;
            for (var k = 0; k < profile.Length; k++)
            {
                var a = 2 * Math.PI * h * k / profile.Length;
                re += profile[k] * Math.Cos(a);
                im -= profile[k] * Math.Sin(a);
            }
            return 2 * Math.Sqrt(re * re + im * im) / profile.Length;
        }
    }
}
