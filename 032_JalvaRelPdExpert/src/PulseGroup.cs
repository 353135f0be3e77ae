using System;
using System.Collections.Generic;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The datasets of one sensor over a span, with its largest Q02 amplitude and power.
    /// </summary>
    public class PulseGroup
    {
        public List<PulseGroupItem> Items { get; } = new List<PulseGroupItem>();

        public double Amp { get; set; }

        public double Pwr { get; set; }

        /// <summary>
        /// Adds the pulses of a channel at a dataset time; no channel adds nothing.
        /// </summary>
        public void Add(IEnumerable<IComplexPulse> pulses, DateTime time)
        {
            if (pulses != null)
                Items.Add(new PulseGroupItem(pulses, time));
        }
    }
}
