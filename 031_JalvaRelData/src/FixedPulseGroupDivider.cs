using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// Sorts pulses into at most a fixed number of groups by shape: a pulse joins the group whose
    /// last pulse correlates best with it when the correlation reaches the threshold; otherwise it
    /// opens a new group, or joins the best group when all groups are taken.
    /// </summary>
    public class FixedPulseGroupDivider
    {
        private readonly object _lock = new object();
        private readonly List<FixedPulseGroup> _groups = new List<FixedPulseGroup>();
        private int _nextId;

        public int Id { get; set; }

        public double Dt { get; private set; }

        public IEnumerable<FixedPulseGroup> Groups
        {
            get { lock (_lock) return _groups.ToList(); }
        }

        public void AddPulse(float[] pulse, bool groupPulses, double dt, double threshold = 0.5, int maxGroups = 32)
        {
            AddPulse(pulse?.Select(v => (double)v).ToArray(), groupPulses, dt, threshold, maxGroups);
        }

        public void AddPulse(double[] pulse, bool groupPulses, double dt, double threshold = 0.5, int maxGroups = 32)
        {
            if (pulse == null || pulse.Length == 0) return;
            lock (_lock)
            {
                Dt = dt;
                Join(_groups, g => groupPulses ? Correlation(g.Back(), pulse) : 1.0, threshold, maxGroups, () => new FixedPulseGroup(this, _nextId++)).Add(pulse);
            }
        }

        /// <summary>
        /// The group a pulse joins: the first of those it correlates best with (correlation of each group), or a new
        /// one (create, added to groups) when there is none or the best is below threshold and fewer than maxGroups
        /// exist.
        /// </summary>
        internal static TGroup Join<TGroup>(List<TGroup> groups, Func<TGroup, double> correlation, double threshold, int maxGroups, Func<TGroup> create)
            where TGroup : class
        {
            TGroup best = null;
            var bestR = double.MinValue;
            foreach (var g in groups)
            {
                var r = correlation(g);
                if (r > bestR)
                {
                    bestR = r;
                    best = g;
                }
            }
            if (best == null || (bestR < threshold && groups.Count < maxGroups))
            {
                best = create();
                groups.Add(best);
            }
            return best;
        }

        /// <summary>
        /// Pearson correlation over the common length; 0 when either pulse is flat.
        /// </summary>
        public static double Correlation(double[] a, double[] b)
        {
            var n = Math.Min(a.Length, b.Length);
            if (n == 0) return 0;
            double ma = 0, mb = 0;
            for (int i = 0; i < n; i++) { ma += a[i]; mb += b[i]; }
            ma /= n; mb /= n;
            double sab = 0, saa = 0, sbb = 0;
            for (int i = 0; i < n; i++)
            {
                var da = a[i] - ma;
                var db = b[i] - mb;
                sab += da * db;
                saa += da * da;
                sbb += db * db;
            }
            if (saa <= 0 || sbb <= 0) return 0;
            return sab / Math.Sqrt(saa * sbb);
        }

        /// <summary>
        /// The point-wise mean of the pulses over their common length (at least one pulse).
        /// </summary>
        internal static double[] Mean(IReadOnlyCollection<double[]> pulses)
        {
            var length = pulses.Min(p => p.Length);
            var result = new double[length];
            foreach (var p in pulses)
                for (int i = 0; i < length; i++)
                    result[i] += p[i] / pulses.Count;
            return result;
        }
    }
}
