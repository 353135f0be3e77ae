/*
 * Weighted running mean whose history weight is capped at CountLimit. Once the cap is reached,
 * each new value moves the mean by a fixed share; e.g. limit 10, mean 5, adding 16 gives
 * (5*10+16)/11 = 6. The default value counts as one sample, because Count starts at 1.
 */
using System;

namespace DALNORIO.Data
{
    public class RollingAverage
    {
        public RollingAverage(double countLimit, double defaultValue)
        {
            CountLimit = countLimit;
            Value = defaultValue;
            Count = 1;
        }

        public void AddOne(double value)
        {
            Add(value, 1);
        }

        public void Add(double value, double count)
        {
            Value = Average(Value, Math.Min(Count, CountLimit), value, count);
            // Count can pass CountLimit on the last addition, but Math.Min above still caps the
            // weight.
            if (Count < CountLimit)
                Count += count;
        }

        public double CountLimit { get; }

        public static double Average(double v1, double c1, double v2, double c2)
        {
            return ((v1 * c1) + (v2 * c2)) / (c1 + c2);
        }

        public double Value { get; private set; }
        public double Count { get; private set; }
    }
}
