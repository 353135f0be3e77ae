using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// A group of pulses of type T of similar form: Sum is the point-wise sum of the members' forms over the longest
    /// of them (a shorter form adds nothing past its end) and Average that sum divided by the member count.
    /// </summary>
    public class PulseGroup<T> : IPulseGroup
    {
        private double[] _sum = new double[0];

        public PulseGroup(double dt)
        {
            Dt = dt;
        }

        public double[] Sum => _sum;

        public double[] Average => Items.Count == 0 ? _sum : _sum.Select(v => v / Items.Count).ToArray();

        public List<IGroupPulse> Items { get; } = new List<IGroupPulse>();

        public Type ItemType => typeof(T);

        public IPulseGroup HighAmpPulses { get; set; }

        public double CalculatedAmp { get; set; } = double.NaN;

        public double Dt { get; }

        public object Source => Items.FirstOrDefault();

        public void Accumulate(IGroupPulse pulse)
        {
            var form = pulse.Waveform ?? new double[0];
            if (form.Length > _sum.Length)
                Array.Resize(ref _sum, form.Length);
            for (int i = 0; i < form.Length; i++)
                _sum[i] += form[i];
            Items.Add(pulse);
        }

        public IPulseGroup GetPulsesWithHighAmp(Func<IGroupPulse, double> unipolarAmpSelector, double threshold = 0.2)
        {
            var result = new PulseGroup<T>(Dt);
            if (Items.Count == 0)
                return result;
            var amps = Items.Select(unipolarAmpSelector).ToArray();
            var limit = amps.Max() * threshold;
            for (int i = 0; i < Items.Count; i++)
                if (amps[i] >= limit)
                    result.Accumulate(Items[i]);
            return result;
        }
    }
}
