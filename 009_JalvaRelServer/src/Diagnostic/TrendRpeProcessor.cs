/*
 * Turns a series of HistoryItem samples into hourly averages and estimates a month's percentage
 * growth from them. GetByHourHistory sorts the samples and fills one-hour buckets starting at the
 * first sample. GetMonthGrowSpeed loads those buckets into an ASqr object as a time/value matrix.
 * It then compares the object's Fi values at the last raw sample time and thirty days earlier.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using netExtensionLib.Asqr;
using JalvaRel.Server.DB;


namespace JalvaRel.Server.Diagnostic
{
    public sealed class TrendRpeProcessor
    {
        private static readonly TimeSpan AVERAGING_SPAN = TimeSpan.FromHours(1);

        public static List<HistoryItem> GetByHourHistory(IEnumerable<HistoryItem> history)
        {
            var result = new List<HistoryItem>();
            // Sorting comes first because the bucket bounds are taken from the first and last
            // elements; fewer than two samples give an empty list.
            var trends = history.OrderBy(h => h.Time).ToList();
            if (trends.Count > 1)
            {
                var previus = trends[0];
                // Buckets start at the first sample time plus whole hours, and a bucket is started
                // only before the last sample time. Example: samples at 0:00 (10), 0:30 (20) and
                // 2:10 (30) give 15 at 0:15, then 15 carried to 1:00, then 30 at 2:10.
                for (var i = trends[0].Time.Ticks; i < trends[trends.Count - 1].Time.Ticks; i += AVERAGING_SPAN.Ticks)
                {
                    DateTime from = new DateTime(i);
                    DateTime to = from.Add(AVERAGING_SPAN);
                    var items = trends.Where(v => v.Time >= from && v.Time < to);
                    if (items.Any())
                    {
                        // The time is the mean tick of the bucket's samples; ticks are averaged as
                        // decimal so that their sum, each tick being near 10^17, stays in range.
                        previus = new HistoryItem
                        {
                            Value = items.Average(r => r.Value),
                            Time = new DateTime((long)items.Average(r => (decimal)r.Time.Ticks))
                        };
                        result.Add(previus);
                    }
                    else
                    {
                        // An empty hour repeats the last computed average, or the first raw sample
                        // if there is none yet, at the bucket start, so the output has no gaps.
                        result.Add(new HistoryItem { Value = previus.Value, Time = from });
                    }
                }
            }
            return result;
        }        

        public static double GetMonthGrowSpeed(IEnumerable<HistoryItem> history)
        {
            try
            {
                var trends = GetByHourHistory(history);
                if (trends.Count > 1)
                {
                    // First and last by time, whatever order the history arrives in.
                    var byTime = history.OrderBy(h => h.Time).ToList();
                    var last = byTime.LastOrDefault();
                    var first = byTime.FirstOrDefault();
                    if (first != null && last != null)
                    {
                        // Growth is estimated only when the raw samples span more than 15 days;
                        // shorter histories give 0.
                        if ((last.Time - first.Time).TotalDays > 15)
                        {
                            bool zero = true;
                            var trendsMatrix = new double[2, trends.Count];
                            for (int i = 0; i < trends.Count; i++)
                            {
                                trendsMatrix[0, i] = trends[i].Time.Ticks;
                                trendsMatrix[1, i] = trends[i].Value;

                                if (zero)
                                {
                                    zero = Math.Abs(trends[i].Value) < 1e-8;
                                }
                            }

                            // An all-zero series returns 0 without building the ASqr object.
                            if (zero) return 0;

                            var asqr = new ASqr(trendsMatrix, trends.Count, 1, 1, 1, 2);
                            var prevTerm = asqr.Fi((last.Time.Subtract(TimeSpan.FromDays(30))).Ticks);
                            var lastTerm = asqr.Fi((last.Time).Ticks);
                            if (double.IsNaN(prevTerm) == false && double.IsInfinity(prevTerm) == false && lastTerm > prevTerm)
                            {
                                // Percent change over the 30 days: prevTerm 50 and lastTerm 60
                                // give 20. Negative or non-finite outcomes are clamped to 0, and a
                                // flat or falling curve has already been sent to the 0 below.
                                var result = (lastTerm / prevTerm - 1) * 100;
                                if (result < 0 || double.IsNaN(result) || double.IsInfinity(result)) result = 0;
                                return result;
                            }
                            return 0.0;
                        }
                    }
                }
                return 0.0;
            }
            catch { return 0.0; }
        }        
    }
}
