/*
 * Rounds a number to fewer decimals the larger its magnitude: whole numbers above 100, up to six
 * decimals at or below 0.001.
 */
using System;

namespace JalvaRel.Data
{
    public static class DoubleTools
    {
        /// <summary>
        /// Rounds to a precision chosen from the magnitude: 1234.56 gives 1235, 0.01234 gives
        /// 0.0123.
        /// </summary>
        public static double SmartRound(this double value)
        {
            double val = Math.Abs(value);
            // The bounds are strict, so exactly 100 keeps one decimal and exactly 0.1 keeps three;
            // the sign does not affect the choice.
            if (val > 100)
                return Math.Round(value);
            else if (val > 10)
                return Math.Round(value, 1);
            else if (val > 0.1)
                return Math.Round(value, 2);
            else if (val > 0.01)
                return Math.Round(value, 3);
            else if (val > 0.001)
                return Math.Round(value, 4);
            else
                return Math.Round(value, 6);
        }
    }
}
