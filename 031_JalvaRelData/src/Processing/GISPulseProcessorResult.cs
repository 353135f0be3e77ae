using System;
using System.Linq;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// The pulses of one moment seen on both sensors: their arrival differences.
    /// </summary>
    public class GISPulseProcessorResult
    {
        public DateTime Time { get; set; }

        public GisResultDiff[] Signals { get; set; }

        /// <summary>
        /// The signal with the most pairs (null when there are none).
        /// </summary>
        public GisResultDiff Max => Signals?.OrderByDescending(s => s.Items.Count).FirstOrDefault();
    }
}
