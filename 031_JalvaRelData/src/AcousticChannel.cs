using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// Recorded acoustic waveform of one channel.
    /// </summary>
    public class AcousticChannel
    {
        public class Point
        {
            public float Amplitude { get; set; }
        }

        public int Number { get; set; }
        /// <summary>
        /// Samples per second.
        /// </summary>
        public long SamplingRate { get; set; }
        public List<Point> Points { get; } = new List<Point>();
    }
}
