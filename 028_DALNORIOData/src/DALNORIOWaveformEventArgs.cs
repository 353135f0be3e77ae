using System;
using JalvaRel.Data;

namespace DALNORIO.Data
{
    public class DALNORIOWaveformEventArgs : EventArgs
    {
        private const float DT = 1000.0f / 60.0f; //one period for 60MHz

        /// <summary>
        /// Converts a frequency in MHz to a sample period in ns: 60 gives 16.67.
        /// </summary>
        public static float DTFromMhz(float freq)
        {
            return (float)((1.0f / freq) * 1000.0);
        }

        public DALNORIOWaveformEventArgs()
        {
        }

        public uint Timestamp { get; set; }
        public byte WaveformPhaseWindow { get; set; }
        public Guid ReaderId { get; set; }
        public Common.enMeasurementType DataType { get; set; }

        /// <summary>
        /// Captured once when the instance is created, in local time.
        /// </summary>
        public DateTime ReadTime { get; } = DateTime.Now;

        /// <summary>
        /// Channel
        /// </summary>
        public byte Channel { get; set; }

        /// <summary>
        /// Sample period, ns
        /// </summary>
        public double Dt { get; internal set; } = DT;

        /// <summary>
        /// Samples
        /// </summary>
        public float[] Source { get; set; }
        /// <summary>
        /// ADC Zero
        /// </summary>
        public ushort ADCZero { get; internal set; }
        /// <summary>
        /// ADC Frequency
        /// </summary>
        public float FADC { get; set; }
        /// <summary>
        /// Avarage for 60MHz
        /// </summary>
        public byte BADC { get; set; }
        /// <summary>
        /// Id
        /// </summary>
        public int Id { get; set; }
    }
}
