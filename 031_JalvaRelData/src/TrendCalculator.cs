using System;

namespace JalvaRel.Data
{
    /// <summary>
    /// Trend of a signal fed one sample at a time (x in days, y the value): the samples above the noise threshold
    /// are smoothed exponentially and fitted by a running least-squares line, from which the growth per month
    /// is read.
    /// </summary>
    public static class TrendCalculator
    {
        /// <summary>
        /// Time constant of the exponential smoothing, days.
        /// </summary>
        private const double SMOOTHING_DAYS = 1.0;

        /// <summary>
        /// Feeds sample (x, y). prevX is the previous sample's x (the caller keeps it, as it keeps trendStart).
        /// The running state sits in the ref arguments, which start at 0. Afterwards ratio is the monthly growth
        /// factor of the fitted line (1.25: 25 % per 30 days), fitStart/fitEnd the line 30 days back and at x,
        /// slope/offset the line and mean the mean of the smoothed samples. dBScale 1 takes y in dB (power is
        /// compared linearly). Returns 1 when the sample was taken into the trend, 0 when it is at or under the
        /// threshold.
        /// </summary>
        public static int AvgTrendCalc(ref double trendStart, ref double x, ref double y, ref double prevX, ref double prevY,
            ref double sumX, ref double sumY, ref double sumX2, ref double sumXY, ref double smoothed,
            ref double fitStart, ref double fitEnd, ref double ratio, ref double mean, ref double slope, ref double offset,
            ref uint count, ref uint seen, uint dBScale, double threshold = 0.001)
        {
            seen++;
            if (!(y > threshold))
            {
                return 0;
            }

            double value = dBScale == 1 ? Math.Pow(10, y / 10) : y;
            if (count == 0)
            {
                smoothed = value;
            }
            else
            {
                double alpha = 1 - Math.Exp(-Math.Max(0, x - prevX) / SMOOTHING_DAYS);
                smoothed += alpha * (value - smoothed);
            }

            count++;
            sumX += x;
            sumY += smoothed;
            sumX2 += x * x;
            sumXY += x * smoothed;
            mean = sumY / count;

            double d = count * sumX2 - sumX * sumX;
            if (count < 2 || d <= 0)
            {
                slope = 0;
                offset = mean;
            }
            else
            {
                slope = (count * sumXY - sumX * sumY) / d;
                offset = (sumY - slope * sumX) / count;
            }

            fitEnd = offset + slope * x;
            fitStart = offset + slope * (x - 30);
            ratio = fitStart > 0 ? fitEnd / fitStart : 1;
            return 1;
        }
    }
}
