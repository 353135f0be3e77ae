using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The pulses of one measurement channel.
    /// </summary>
    public interface IPdChannel<T> : IList<T>
    {
        int Number { get; }
        bool IsHF { get; set; }
        bool IsEnabled { get; set; }
        MeasurementType MeasurementType { get; set; }
        /// <summary>
        /// Length of the measurement in seconds.
        /// </summary>
        double MeasureLength { get; set; }
    }
}
