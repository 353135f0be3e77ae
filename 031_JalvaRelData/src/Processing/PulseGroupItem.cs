using System;
using System.Collections.Generic;
using JalvaRel.Data;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// The pulses of a sensor's channel in one dataset, with the dataset's time.
    /// </summary>
    public class PulseGroupItem
    {
        public PulseGroupItem(IEnumerable<IComplexPulse> pulses, DateTime time)
        {
            Pulses = pulses;
            Time = time;
        }

        public IEnumerable<IComplexPulse> Pulses { get; }

        public DateTime Time { get; }
    }
}
