using System;
using System.Collections.Generic;
using JalvaRel.Data;

namespace Jalvarel.Expert.Kernel
{
    public static class MathUtils
    {
        /// <summary>
        /// Least-squares trend of the values in percent per month (30 days) of their mean level. With positive,
        /// a falling trend gives 0.
        /// </summary>
        public static double CalculateTrend(List<ISignalValue> values, bool positive)
        {
            if (values.Count < 2)
                return 0;
            DateTime start = values[0].Time;
            double n = values.Count, sx = 0, sy = 0, sxx = 0, sxy = 0;
            foreach (var v in values)
            {
                double x = (v.Time - start).TotalDays;
                sx += x;
                sy += v.Value;
                sxx += x * x;
                sxy += x * v.Value;
            }
            double d = n * sxx - sx * sx;
            double mean = sy / n;
            if (d == 0 || mean == 0)
                return 0;
            double slope = (n * sxy - sx * sy) / d;
            double percent = slope * 30 / Math.Abs(mean) * 100;
            return positive ? Math.Max(0, percent) : percent;
        }
    }
}
