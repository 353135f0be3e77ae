using System;

namespace JalvaRel.Data
{
    /// <summary>
    /// Pulse counts of a channel over phase (rows, 0..360 degrees) and frequency (columns, Min..Max MHz), as the
    /// device measured them at Time.
    /// </summary>
    public class FrequencyTable
    {
        public int Channel { get; set; }

        public DateTime Time { get; set; }

        public double Min { get; set; }

        public double Max { get; set; }

        public double[,] Table { get; set; }
    }
}
