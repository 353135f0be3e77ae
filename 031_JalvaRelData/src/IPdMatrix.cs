using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// A PRPD matrix measured by a device: Mx phase cells over one mains period by My amplitude cells
    /// from MinAmp to MaxAmp, stored as its non-empty cells.
    /// </summary>
    public interface IPdMatrix
    {
        int Channel { get; }
        bool IsEnabled { get; }
        bool IsHf { get; }
        MeasurementType MeasurementType { get; }
        ExpertUsage Usage { get; }
        string Class { get; }
        double Energy { get; }
        ExpertThreshold Threshold { get; }
        double Amplitude { get; }
        int Mx { get; }
        int My { get; }
        double MinAmp { get; }
        double Sens { get; set; }
        double MaxAmp { get; }

        /// <summary>
        /// Measurement length in seconds.
        /// </summary>
        double MeasurementLenght { get; }
        List<DevicePdMatrixItem> Items { get; }

        /// <summary>
        /// Phase shift (degrees) of the channel's sensor against the sync signal, and an extra
        /// shift set for the dataset, if any.
        /// </summary>
        double ChannelShift { get; set; }
        double? AdditionalShift { get; set; }

        /// <summary>
        /// Mains phase the channel is connected to, and the phase the user wants it shown against.
        /// </summary>
        ChannelPhase ChannelPhase { get; }
        ChannelPhase ChannelPhaseUser { get; set; }
        CommonDataModel.TransportMatrix TransportMatrixSource { get; }

        /// <summary>
        /// Flight-time map of the channel (acoustic), if the device gave one.
        /// </summary>
        FlyTimeMatrix FlyMap { get; }

        /// <summary>
        /// The device's matrices this one belongs to.
        /// </summary>
        MatrixCollection Owner { get; }

        /// <summary>
        /// PD intensity and the Q0.2 level (mV) the device computed for the pattern.
        /// </summary>
        double PDI { get; }
        double Q02mV { get; }

        /// <summary>
        /// Pulses per second the device counted, when it counted them (the matrix cells may be scaled).
        /// </summary>
        double? ActualPulseCount { get; }

        /// <summary>
        /// True when the amplitude rows were converted from a logarithmic to a linear scale.
        /// </summary>
        bool LogarithmicConversionApplied { get; }

        /// <summary>
        /// The matrix was rebuilt from another form (e.g. pulses or a transport matrix), not received as is.
        /// </summary>
        bool? Reconstructed { get; }

        /// <summary>
        /// The viewer should rearrange the amplitude rows of the pattern when showing it.
        /// </summary>
        bool RearrangePrpdAtDisplay { get; }

        /// <summary>
        /// Noise level the user set for the expert; null when not set.
        /// </summary>
        double? NoiseLevelUser { get; set; }
    }
}
