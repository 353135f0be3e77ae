/*
 * Turns a time-value history into hourly averages and estimates from them how much a trend grew
 * over the last 30 days, as a percentage. GetMonthGrowSpeed builds the hourly series with
 * GetByHourHistory, fits it with ASqr, and compares the fitted values at the last raw timestamp
 * and 30 days before it. Both methods are static and keep no state.
 */
using JalvaRel.Server.DB;
using netExtensionLib.Asqr;
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Server.Diagnostic
{
    public sealed class TrendRpeProcessor
    {
        private static readonly TimeSpan AVERAGING_SPAN = TimeSpan.FromHours(1);

        // Получает среднечасовую историю (усредняет значения трендов rpe/dg), содержащую первое и последнее значение исходной истории.
        public static List<HistoryItem> GetByHourHistory(IEnumerable<HistoryItem> history)
        {
            List<HistoryItem> result = new List<HistoryItem>();

            // Works on a sorted copy; a history with fewer than two items yields an empty list.
            List<HistoryItem> newhistory = history.OrderBy(h => h.Time).ToList();

            if (newhistory.Count > 1)
            {
                HistoryItem prev = newhistory[0];
                HistoryItem first = newhistory[0];
                HistoryItem last = newhistory[newhistory.Count - 1];
                long time = first.Time.Ticks;
                // Windows start at the first item's exact time, not on the clock hour. With a
                // first item at 0:00 and a last at 2:30, the windows are 0–1, 1–2 and 2–3. If the
                // last item is at exactly 2:00, only two windows run and that item falls in none.
                while (time < last.Time.Ticks)
                {
                    DateTime from = new DateTime(time);
                    DateTime to = from.Add(AVERAGING_SPAN);

                    IEnumerable<HistoryItem> avghist = newhistory.Where(v => v.Time >= from && v.Time < to);
                    if (avghist.Any())
                    {
                        // The time is the mean of the ticks computed in decimal, since summing
                        // tick counts as long would overflow after a handful of items.
                        prev = new HistoryItem() { Value = avghist.Average(r => r.Value), Time = new DateTime((long)avghist.Average(r => (decimal)r.Time.Ticks)) };
                        result.Add(prev);
                    }
                    else
                    {
                        // An empty window repeats the previous average at the window start, so the
                        // result has exactly one point per hour.
                        result.Add(new HistoryItem() { Value = prev.Value, Time = from });
                    }

                    time += AVERAGING_SPAN.Ticks;
                }
            }

            return result;
        }

        // Получает изменение тренда rpe/dg для меньшего значения исходной истории предыдущего периода (месяц) относительно последнего значения истории, полученной по имеющейся истории.
        public static double GetMonthGrowSpeed(IEnumerable<HistoryItem> history)
        {
            try
            {
                List<HistoryItem> hours = TrendRpeProcessor.GetByHourHistory(history);

                if (hours.Count > 1)
                {
                    // Uses the raw history, not the hourly one, ordered by time.
                    List<HistoryItem> byTime = history.OrderBy(h => h.Time).ToList();
                    HistoryItem last = byTime.LastOrDefault();
                    HistoryItem first = byTime.FirstOrDefault();
                    if (first != null && last != null)
                    {
                        // Requires the raw history to span more than 15 days; otherwise the growth
                        // is 0.
                        if ((last.Time - first.Time).TotalDays > 15)
                        {
                            bool hasNotZeroData = true;
                            double[,] ss = new double[2, hours.Count];

                            for (int i = 0; i < hours.Count; i++)
                            {
                                ss[0, i] = hours[i].Time.Ticks;
                                ss[1, i] = hours[i].Value;

                                if (hasNotZeroData)
                                {
                                    // hasNotZeroData stays true only while every hourly value is
                                    // within 1e-8 of zero; if all of them are, the method returns
                                    // 0 without fitting.
                                    hasNotZeroData = Math.Abs(hours[i].Value) < 0.00000001;
                                }
                            }

                            if (hasNotZeroData)
                            {
                                return 0;
                            }

                            ASqr asqr = new ASqr(ss, hours.Count, 1, 1, 1, 2);

                            // Fitted values at the last raw timestamp and 30 days earlier, with
                            // ticks on the x axis, as in ss.
                            double old = asqr.Fi(last.Time.Subtract(TimeSpan.FromDays(30)).Ticks);
                            double young = asqr.Fi(last.Time.Ticks);

                            // Growth is reported only when the fit rises: old 2 and young 2.5 give
                            // (1.25 − 1) × 100 = 25. A negative, NaN or infinite result, for
                            // example from old = 0, becomes 0.
                            if (!double.IsNaN(old) && !double.IsInfinity(old) && young > old)
                            {
                                double grow=  (((young / old) - 1) * 100);
                                if (grow < 0 || double.IsNaN(grow) || double.IsInfinity(grow))
                                {
                                    grow = 0;
                                }

                                return grow;
                            }
                        }
                    }
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }
    }
}
