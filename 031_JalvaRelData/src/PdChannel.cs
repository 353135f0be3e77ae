using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The pulses of one PD channel of a device.
    /// </summary>
    public class PdChannel<T> : List<T>, IPdChannel<T> where T : IComplexPulse
    {
        public PdChannel(int number, PdChannelCollection<T> owner)
        {
            Number = number;
            Owner = owner;
        }

        public int Number { get; }
        public PdChannelCollection<T> Owner { get; }
        public bool IsEnabled { get; set; }
        public bool IsHF { get; set; }
        public MeasurementType MeasurementType { get; set; }

        /// <summary>
        /// Length of the measurement in seconds.
        /// </summary>
        public double MeasureLength { get; set; }

        /// <summary>
        /// A class set by hand; when present the expert takes it instead of classifying.
        /// </summary>
        public string Class { get; set; }
    }
}
