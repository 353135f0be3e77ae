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
        double Sens { get; }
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
        double ChannelShift { get; }
        double? AdditionalShift { get; }

        /// <summary>
        /// Mains phase the channel is connected to, and the phase the user wants it shown against.
        /// </summary>
        ChannelPhase ChannelPhase { get; }
        ChannelPhase ChannelPhaseUser { get; }
        CommonDataModel.TransportMatrix TransportMatrixSource { get; }

        /// <summary>
        /// Flight-time map of the channel (acoustic), if the device gave one.
        /// </summary>
        FlyTimeMatrix FlyMap { get; }
    }
}
