/*
 * Rounds rule values for display, keeping fewer decimals the larger the magnitude.
 */
using System;

namespace JalvaRel.Server.Diagnostic.Tools
{
    internal static class RoundTools
    {
        /// <summary>
        /// Decimals follow the absolute value with strict bounds: above 100 one place, above 10
        /// two, above 0.1 three, above 0.01 four, above 0.001 five, else seven. So 100 itself keeps
        /// two decimals, 0.0123456 becomes 0.0123, and NaN falls through unchanged.
        /// </summary>
        public static double SmartRoundRules(this double value)
        {
            double abs = Math.Abs(value);
            if (abs > 100)
            {
                return Math.Round(value, 1);
            }
            if (abs > 10)
            {
                return Math.Round(value, 2);
            }
            if (abs > 1)
            {
                return Math.Round(value, 3);
            }

            if (abs > 0.1)
            {
                return Math.Round(value, 3);
            }
            if (abs > 0.01)
            {
                return Math.Round(value, 4);
            }
            if (abs > 0.001)
            {
                return Math.Round(value, 5);
            }

            return Math.Round(value, 7);
        }
    }
}
