using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// Recorded acoustic waveform of one channel.
    /// </summary>
    public class AcousticChannel
    {
        /// <summary>
        /// A moment found in a record: time X (s), level Y and sample index.
        /// </summary>
        public class Point
        {
            public Point(double x, float y, int index)
            {
                X = x;
                Y = y;
                Index = index;
            }

            public double X { get; }

            public float Y { get; }

            public int Index { get; }
        }

        public int Number { get; set; }
        /// <summary>
        /// Samples per second.
        /// </summary>
        public int SamplingRate { get; set; }
        public List<IAcousticPoint> Points { get; } = new List<IAcousticPoint>();

        /// <summary>
        /// The device the channel belongs to (set when it is added to one).
        /// </summary>
        public AcousticDevice Owner { get; set; }

        public bool IsEnabled { get; set; } = true;

        /// <summary>
        /// Mains frequency, Hz.
        /// </summary>
        public double Frequancy { get; set; }

        /// <summary>
        /// Phase of the mains at the start of the record, degrees.
        /// </summary>
        public double Offset { get; set; }

        /// <summary>
        /// The record's amplitude and its excess over the background as the device's header gives them (DIMLOC).
        /// </summary>
        public float Amplitude { get; set; }

        public float Excess { get; set; }

        /// <summary>
        /// Where bursts start: the record is looked at in windows of window samples, step samples apart; in each, the
        /// first sample beyond 5 times the window's RMS (and holdOff samples after the last one found) is a trigger.
        /// </summary>
        public IEnumerable<Point> AutoTrigger(int window, int step, int holdOff)
        {
            var result = new List<Point>();
            var last = int.MinValue;
            for (int start = 0; start < Points.Count; start += Math.Max(1, step))
            {
                var end = Math.Min(Points.Count, start + window);
                double sum = 0;
                for (int i = start; i < end; i++)
                    sum += Points[i].Amplitude * (double)Points[i].Amplitude;
                var limit = 5 * Math.Sqrt(sum / Math.Max(1, end - start));
                for (int i = Math.Max(start, last + holdOff); i < end; i++)
                {
                    if (limit > 0 && Math.Abs(Points[i].Amplitude) > limit)
                    {
                        result.Add(new Point(Points[i].Time, Points[i].Amplitude, i));
                        last = i;
                        break;
                    }
                }
                if (end == Points.Count)
                    break;
            }
            return result;
        }

        /// <summary>
        /// The local maxima of the magnitude: samples no smaller than any within range / 2 on either side (the first
        /// of equal ones), ordered by time.
        /// </summary>
        public static IEnumerable<IAcousticPoint> FindPeaks(IList<IAcousticPoint> points, int range)
        {
            var half = Math.Max(1, range / 2);
            var result = new List<IAcousticPoint>();
            for (int i = 0; i < points.Count; i++)
            {
                var level = Math.Abs(points[i].Amplitude);
                if (level == 0)
                    continue;
                bool isPeak = true;
                for (int k = Math.Max(0, i - half); k <= Math.Min(points.Count - 1, i + half) && isPeak; k++)
                    isPeak = Math.Abs(points[k].Amplitude) < level || (Math.Abs(points[k].Amplitude) == level && k >= i);
                if (isPeak)
                    result.Add(points[i]);
            }
            return result.OrderBy(p => p.Time);
        }

        /// <summary>
        /// The onset of the burst a trigger found: going back from it at most maxBack samples, the time of the first
        /// window (window samples) whose mean magnitude falls below level times the trigger's.
        /// </summary>
        public static double GoBack(IList<IAcousticPoint> points, Point trigger, int maxBack, int window, double level)
        {
            var limit = Math.Abs(trigger.Y) * level;
            var first = Math.Max(0, trigger.Index - maxBack);
            for (int i = trigger.Index; i >= first; i--)
            {
                var from = Math.Max(0, i - window + 1);
                double sum = 0;
                for (int k = from; k <= i; k++)
                    sum += Math.Abs(points[k].Amplitude);
                if (sum / (i - from + 1) < limit)
                    return points[i].Time;
            }
            return points[first].Time;
        }

        /// <summary>
        /// Linear map of value from min..max onto minScale..maxScale.
        /// </summary>
        public static double Scale(double value, double min, double max, double minScale, double maxScale)
            => minScale + (value - min) / (max - min) * (maxScale - minScale);
    }
}
