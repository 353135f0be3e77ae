using System;

namespace JalvaRel.Data
{
    public static class CommonPRPDUtils
    {
        /// <summary>
        /// A matrix [phase, amplitude row] stretched from fewer rows shows stripes: within the span of its occupied
        /// rows at most every other row holds counts. rows is the number of occupied rows (the height the pattern
        /// really has).
        /// </summary>
        public static bool HasHorizontalStripes(double[,] data, out int rows)
        {
            var occupied = new System.Collections.Generic.List<int>();
            for (var y = 0; y < data.GetLength(1); y++)
            {
                for (var x = 0; x < data.GetLength(0); x++)
                {
                    if (data[x, y] > 0)
                    {
                        occupied.Add(y);
                        break;
                    }
                }
            }
            rows = occupied.Count;
            return occupied.Count >= 2 && occupied.Count * 2 <= occupied[occupied.Count - 1] - occupied[0] + 1;
        }

        /// <summary>
        /// Moves the counts of a PRPD matrix [phase, amplitude row] whose rows span min..max on a
        /// logarithmic scale onto rows spanning the same range on the linear scale given by
        /// toLinear (toLog, its inverse, is not needed for that). Counts are kept; the linear limits come back in
        /// minAmp and maxAmp.
        /// </summary>
        public static uint[,] LogarithmicConversionFromLog(uint[,] prpd, double min, double max, Func<double, double> toLinear, Func<double, double> toLog, out double minAmp, out double maxAmp)
        {
            var xCount = prpd.GetLength(0);
            var yCount = prpd.GetLength(1);
            minAmp = toLinear(min);
            maxAmp = toLinear(max);
            var result = new uint[xCount, yCount];
            var step = yCount > 1 ? (max - min) / (yCount - 1) : 0;
            var linearStep = yCount > 1 ? (maxAmp - minAmp) / (yCount - 1) : 0;
            for (var y = 0; y < yCount; y++)
            {
                var row = 0;
                if (linearStep > 0)
                {
                    var linear = toLinear(min + y * step);
                    row = (int)Math.Round((linear - minAmp) / linearStep);
                    row = Math.Max(0, Math.Min(yCount - 1, row));
                }
                for (var x = 0; x < xCount; x++)
                    result[x, row] += prpd[x, y];
            }
            return result;
        }
    }
}
