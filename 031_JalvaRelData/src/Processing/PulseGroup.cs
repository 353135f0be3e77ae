using System;
using System.Collections.Generic;

namespace JalvaRel.Data.Processing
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
        /// Channel of the sensor, the device it belongs to (a key of the caller's) and what the caller keeps with it.
        /// </summary>
        public int Channel { get; set; }

        public string DeviceKey { get; set; }

        public object Tag { get; set; }

        /// <summary>
        /// Adds the pulses of a channel's dataset taken at time; a missing channel adds nothing.
        /// </summary>
        public void Add(IEnumerable<IComplexPulse> pulses, DateTime time)
        {
            if (pulses != null)
                Items.Add(new PulseGroupItem(pulses, time));
        }
    }
}
