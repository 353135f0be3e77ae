using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data.RFM
{
    /// <summary>
    /// Groups pulses of type T by the form a selector takes from them. The strongest pulses (by the amplitude
    /// selector) go first: a pulse joins the group whose average form it correlates best with when the correlation
    /// reaches the threshold, otherwise it opens a new group, or joins the best one once maxGroups exist. Pulses
    /// without a form are left out. With CanAccumulate off (forms the device already averaged) each pulse is a group.
    /// </summary>
    public class PulseGroupDetecter<T> : IPulseGroupDetecter
    {
        private readonly List<T> _source;
        private readonly Func<T, double[]> _waveform;
        private readonly Func<T, double> _amplitude;
        private readonly double _dt;

        public PulseGroupDetecter(IEnumerable<T> source, Func<T, double[]> waveform, Func<T, double> amplitude, double dt)
        {
            _source = source.ToList();
            _waveform = waveform;
            _amplitude = amplitude;
            _dt = dt;
        }

        /// <summary>
        /// For forms of single precision samples (the ADC points of a pulse).
        /// </summary>
        public PulseGroupDetecter(IEnumerable<T> source, Func<T, float[]> waveform, Func<T, double> amplitude, double dt)
            : this(source, p => waveform(p)?.Select(v => (double)v).ToArray(), amplitude, dt)
        {
        }

        public bool CanAccumulate { get; set; } = true;

        public event EventHandler<PulseGroupDetecterEventArgs> Progress;

        public IEnumerable<IPulseGroup> Devide(double threshold, int maxGroups)
        {
            var groups = new List<PulseGroup<T>>();
            var pulses = _source.Select(p => new { Pulse = p, Form = _waveform(p) }).Where(p => p.Form != null && p.Form.Length > 0).ToList();
            if (CanAccumulate)
                pulses = pulses.OrderByDescending(p => _amplitude(p.Pulse)).ToList();
            var reported = 0;
            for (int i = 0; i < pulses.Count; i++)
            {
                PulseGroup<T> best;
                if (CanAccumulate)
                    best = FixedPulseGroupDivider.Join(groups, g => FixedPulseGroupDivider.Correlation(g.Average, pulses[i].Form), threshold, maxGroups, () => new PulseGroup<T>(_dt));
                else
                    groups.Add(best = new PulseGroup<T>(_dt));
                best.Accumulate(new GroupPulse<T>(pulses[i].Pulse, pulses[i].Form));
                // Reported at each whole percent, not for every pulse.
                var percent = (i + 1) * 100 / pulses.Count;
                if (percent > reported)
                {
                    reported = percent;
                    Progress?.Invoke(this, new PulseGroupDetecterEventArgs(percent / 100.0));
                }
            }
            return groups.OrderByDescending(g => g.Items.Count);
        }
    }
}
