namespace JalvaRel.Server.Diagnostic.Charts
{
    internal static class DoubleTools
    {
        public static double Scale(this double value, double min, double max, double minScale, double maxScale)
        {
            // Maps linearly. For example, 5 in 0..10 mapped onto 0..100 gives 50.
            var result = minScale + (value - min) / (max - min) * (maxScale - minScale);

            // When min equals max, the division gives NaN or infinity, and minScale is returned.
            if (double.IsNaN(result) || double.IsInfinity(result))
            {
                return minScale;
            }

            if (result < minScale)
            {
                return minScale;
            }

            if (result > maxScale)
            {
                return maxScale;
            }

            return result;
        }

        /// <summary>
        /// JalvaRel.Data's rounding to the significant digits, which the charts call through this class.
        /// </summary>
        public static double SmartRound(double value) => JalvaRel.Data.DoubleTools.SmartRound(value);

        /// <summary>
        /// The value as the PRPD label shows it: a dash when there is none (NaN, e.g. the peak of a chart without
        /// pulses), else the number.
        /// </summary>
        public static string CheckNanText(this double value) =>
            double.IsNaN(value) ? "-" : value.ToString(System.Globalization.CultureInfo.CurrentCulture);
    }
}
