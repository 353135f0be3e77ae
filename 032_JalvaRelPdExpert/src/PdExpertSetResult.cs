using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// What the PD expert found in a set of measurements: how many it processed and from when to when, each
    /// channel's PDI over time (as the devices gave it), the temperature and humidity over time, the defects found
    /// (Matches), and the device's thresholds and channel values of the newest measurement (LastParameters).
    /// </summary>
    public class PdExpertSetResult
    {
        public int ProcessedMeasures { get; internal set; }

        public DateTime From { get; internal set; } = DateTime.MaxValue;

        public DateTime To { get; internal set; } = DateTime.MinValue;

        public string SFrom => From.ToString();

        public string STo => To.ToString();

        public Dictionary<int, ParameterTrend> TotalPdi { get; } = new Dictionary<int, ParameterTrend>();

        public ParameterTrend Temperature { get; } = new ParameterTrend();

        public ParameterTrend Humidity { get; } = new ParameterTrend();

        public List<PdSetMatch> Matches { get; } = new List<PdSetMatch>();

        public ReportChannelParameters LastParameters { get; internal set; }

        /// <summary>
        /// The correlation (Pearson, -1..1) of two values over the measurements where both are known (the same
        /// time); 0 when fewer than two or one of them does not vary.
        /// </summary>
        public double GetCorelationFactor(ParameterTrend x, ParameterTrend y)
        {
            var pairs = x.Items.Join(y.Items, a => a.Time, b => b.Time, (a, b) => new { X = a.Value, Y = b.Value }).ToList();
            if (pairs.Count < 2)
                return 0;
            var mx = pairs.Average(p => p.X);
            var my = pairs.Average(p => p.Y);
            var sxy = pairs.Sum(p => (p.X - mx) * (p.Y - my));
            var sxx = pairs.Sum(p => (p.X - mx) * (p.X - mx));
            var syy = pairs.Sum(p => (p.Y - my) * (p.Y - my));
            if (sxx == 0 || syy == 0)
                return 0;
            return sxy / Math.Sqrt(sxx * syy);
        }
    }
}
