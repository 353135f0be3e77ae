using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The pulses of one measurement channel.
    /// </summary>
    public interface IPdChannel<T> : IList<T> where T : IComplexPulse
    {
        int Number { get; }
        bool IsHF { get; set; }
        bool IsEnabled { get; set; }
        MeasurementType MeasurementType { get; set; }
        /// <summary>
        /// Length of the measurement in seconds.
        /// </summary>
        double MeasureLength { get; set; }

        /// <summary>
        /// The device the channel belongs to.
        /// </summary>
        IPdDevice<T> Owner { get; }

        /// <summary>
        /// Amplitude at the bottom of the channel's scale (negative for a bipolar scale).
        /// </summary>
        double ScaleBase { get; }

        /// <summary>
        /// Mains phase the channel is connected to, and the phase the user wants it shown against.
        /// </summary>
        ChannelPhase ChannelPhase { get; }
        ChannelPhase ChannelPhaseUser { get; set; }
        MeasurementTriggerType MeasurementTrigger { get; }

        /// <summary>
        /// Sensitivity of the channel's sensor (nC per V).
        /// </summary>
        float Sens { get; }
    }
}
