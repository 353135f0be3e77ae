using System;
using JalvaRel.Data.Processing;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The pulses of one moment seen on both sensors: their arrival differences.
    /// </summary>
    public class GISPulseProcessorResult
    {
        public DateTime Time { get; set; }

        public GisResultDiff[] Signals { get; set; }
    }
}
