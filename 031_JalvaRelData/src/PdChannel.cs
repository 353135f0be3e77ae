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

        IPdDevice<T> IPdChannel<T>.Owner => Owner;

        private bool _isEnabled;

        /// <summary>
        /// A channel the device measured is shown unless the user switched it off (IsManuallyDisabled).
        /// </summary>
        public bool IsEnabled { get => _isEnabled && !IsManuallyDisabled; set => _isEnabled = value; }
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

        /// <summary>
        /// Sensitivity of the channel's sensor.
        /// </summary>
        public float Sens { get; set; }

        /// <summary>
        /// Amplitude at the bottom of the channel's scale and the factor of its unit.
        /// </summary>
        public double ScaleBase { get; set; }

        public float ScaleFactor { get; set; } = 1.0f;

        /// <summary>
        /// Rated voltage of the equipment on the channel, kV.
        /// </summary>
        public double RatedVoltage { get; set; }

        /// <summary>
        /// Whether the channel's measurement is switched on at the device.
        /// </summary>
        public MeasurementTriggerType MeasurementTrigger { get; set; }

        /// <summary>
        /// The reflectogram measured on the channel, if any.
        /// </summary>
        public Reflectogram Reflectogram { get; set; }

        /// <summary>
        /// Switched off by the viewer (not by the device); IsEnabled is false while set.
        /// </summary>
        public bool IsManuallyDisabled { get; set; }

        /// <summary>
        /// The sensitivity the dataset came with, kept while the user's Sens differs from it.
        /// </summary>
        public float? SensDefault { get; set; }

        public ChannelPhase ChannelPhase { get; set; }
        public ChannelPhase ChannelPhaseUser { get; set; }

        /// <summary>
        /// Noise level the user set for the expert (in the channel's unit); null when not set.
        /// </summary>
        public double? NoiseLevelUser { get; set; }

        /// <summary>
        /// The channel's own choice of the expert's 120-degree (three-phase) shift; null follows the global setting.
        /// </summary>
        public bool? PdExpertForce120Shift { get; set; }

        /// <summary>
        /// Sound of the channel (acoustic sensors), if recorded.
        /// </summary>
        public AudioSignal Audio { get; set; }
    }
}
