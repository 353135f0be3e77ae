using System;

namespace JalvaRel.Data
{
    public static class MomentCalculator
    {
        /// <summary>
        /// Standardised moment of the given order of a distribution whose values are weights over
        /// their index (order 3 is the skewness, 4 the kurtosis). No weight or no spread gives 0.
        /// </summary>
        public static double Moment(double[] distribution, int order)
        {
            double weight = 0, mean = 0;
            for (int i = 0; i < distribution.Length; i++)
            {
                weight += distribution[i];
                mean += i * distribution[i];
            }
            if (weight == 0) return 0;
            mean /= weight;

            double variance = 0, moment = 0;
            for (int i = 0; i < distribution.Length; i++)
            {
                var d = i - mean;
                variance += distribution[i] * d * d;
                moment += distribution[i] * Math.Pow(d, order);
            }
            variance /= weight;
            moment /= weight;
            if (variance == 0) return 0;
            return moment / Math.Pow(Math.Sqrt(variance), order);
        }
    }
}
