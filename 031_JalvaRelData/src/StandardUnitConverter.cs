using System;

namespace JalvaRel.Data
{
    /// <summary>
    /// dBuV is 20·log10 of the level in uV, so 60 dBuV = 1 mV.
    /// </summary>
    public static class StandardUnitConverter
    {
        /// <summary>
        /// dBuV to mV; NaN and infinite input give 0.
        /// </summary>
        public static double ConvertDBuVToMv(double dbuv)
        {
            var mv = ConvertDBuVToMvUnchecked(dbuv);
            return double.IsNaN(mv) || double.IsInfinity(mv) ? 0 : mv;
        }

        public static double ConvertDBuVToMvUnchecked(double dbuv)
        {
            return Math.Pow(10, dbuv / 20) / 1000;
        }

        /// <summary>
        /// mV to dBuV; 0 mV gives negative infinity, negative input NaN.
        /// </summary>
        public static double ConvertMvToDBuVUnchecked(double mv)
        {
            return 20 * Math.Log10(mv * 1000);
        }
    }
}
