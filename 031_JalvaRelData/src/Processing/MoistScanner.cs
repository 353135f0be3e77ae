using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Watches TDR traces of a cable for a change such as moisture brings: it averages the latest longCount traces
    /// (Long) and the latest shortCount (Short) and reports where the short average departs from the long one.
    /// </summary>
    public class MoistScanner
    {
        /// <summary>
        /// The average of the latest traces added (over their common length).
        /// </summary>
        public class Average
        {
            private readonly Queue<double[]> _traces = new Queue<double[]>();

            internal Average(int count)
            {
                Count = count;
            }

            public int Count { get; }

            internal int Filled => _traces.Count;

            internal void Add(double[] trace)
            {
                _traces.Enqueue(trace);
                while (_traces.Count > Count)
                    _traces.Dequeue();
            }

            public double[] Back()
            {
                return _traces.Count == 0 ? new double[0] : FixedPulseGroupDivider.Mean(_traces);
            }
        }

        private readonly object _lock = new object();

        public MoistScanner(int longCount, int shortCount)
        {
            Long = new Average(longCount);
            Short = new Average(shortCount);
        }

        public Average Long { get; }

        public Average Short { get; }

        /// <summary>
        /// Adds a trace and compares the averages: samples where they differ by more than 4 times the median
        /// difference and 5 % of the long average's peak count; the result spans the first to the last of them and
        /// splits the difference energy there into its positive and negative part (%). Nothing is different until
        /// the short average is full and the long one holds more traces.
        /// </summary>
        public MoistScannerResult Add(double[] trace)
        {
            lock (_lock)
            {
                Long.Add(trace);
                Short.Add(trace);
                var result = new MoistScannerResult();
                if (Short.Filled < Short.Count || Long.Filled <= Short.Filled)
                    return result;
                var lng = Long.Back();
                var shrt = Short.Back();
                var length = Math.Min(lng.Length, shrt.Length);
                if (length == 0)
                    return result;
                var difference = Enumerable.Range(0, length).Select(i => shrt[i] - lng[i]).ToArray();
                var median = difference.Select(Math.Abs).OrderBy(v => v).ElementAt(length / 2);
                var limit = Math.Max(4 * median, 0.05 * lng.Take(length).Max(Math.Abs));
                var differing = Enumerable.Range(0, length).Where(i => Math.Abs(difference[i]) > limit).ToList();
                if (differing.Count == 0 || limit == 0)
                    return result;
                result.IsDifferent = true;
                result.RangeFrom = differing.First();
                result.RangeTo = differing.Last();
                double positive = 0, negative = 0;
                for (int i = result.RangeFrom; i <= result.RangeTo; i++)
                {
                    if (difference[i] > 0)
                        positive += difference[i] * difference[i];
                    else
                        negative += difference[i] * difference[i];
                }
                result.PositiveEnergy = positive / (positive + negative) * 100;
                result.NegativeEnergy = negative / (positive + negative) * 100;
                return result;
            }
        }
    }
}
