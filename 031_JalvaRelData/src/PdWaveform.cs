using System;
using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// Pulse forms of a dataset kept as one block: PulseFormCount forms of equal length, each a
    /// run of 4-byte float samples, in the order of the pulses they belong to.
    /// </summary>
    public class PdWaveform
    {
        private readonly IList<IPulseSource> _pulses;

        public PdWaveform(IList<IPulseSource> pulses)
        {
            _pulses = pulses;
        }

        public byte[] Source { get; set; }
        public int PulseFormCount { get; set; }

        /// <summary>
        /// Unpacks the forms into the Points of their pulses.
        /// </summary>
        public void Init()
        {
            if (Source == null || PulseFormCount <= 0)
                return;
            var length = Source.Length / sizeof(float) / PulseFormCount;
            var count = Math.Min(PulseFormCount, _pulses.Count);
            for (int i = 0; i < count; i++)
            {
                var points = new List<ADCPoint>(length);
                for (int j = 0; j < length; j++)
                    points.Add(new ADCPoint { Y = BitConverter.ToSingle(Source, (i * length + j) * sizeof(float)) });
                _pulses[i].Points = points;
            }
        }
    }
}
