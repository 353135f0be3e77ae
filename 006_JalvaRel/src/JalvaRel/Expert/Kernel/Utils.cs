/*
 * Computes the Pearson correlation of two series.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvarel.Expert.Kernel
{
    public static class Utils
    {
        /// <summary>
        /// Pearson correlation coefficient of two equally long series; 0 when either is constant.
        /// </summary>
        public static double ComputeCoeff(List<double> values0, List<double> values1)
        {
            // An empty values0 or values1 makes Average throw, and values1 needs at least as many
            // entries as values0.
            double avg0 = values0.Average(), avg1 = values1.Average();
            double sum01 = 0, sum00 = 0, sum11 = 0;
            for (int i = 0; i < values0.Count; i++)
            {
                sum01 += (values0[i] - avg0) * (values1[i] - avg1);
                sum00 += (values0[i] - avg0) * (values0[i] - avg0);
                sum11 += (values1[i] - avg1) * (values1[i] - avg1);
            }
            // d is 0 when either series has no spread. For example, {1,2,3} and {2,4,6} give sum01
            // 4, sum00 2 and sum11 8, so d is 4 and the result is 1.
            double d = Math.Sqrt(sum00 * sum11);
            return d == 0 ? 0 : sum01 / d;
        }
    }
}
