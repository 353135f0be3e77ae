using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
<<<<<<< HEAD
    /// A phase-resolved PD matrix of one channel: Mx phase columns over 0..360 degrees by My
    /// amplitude rows over MinAmp..MaxAmp; Items are the non-empty cells.
    /// </summary>
    public interface IPdMatrix
    {
        int Channel { get; set; }
        MeasurementType MeasurementType { get; set; }
        double MinAmp { get; set; }
        double MaxAmp { get; set; }
        int Mx { get; set; }
        int My { get; set; }
        List<DevicePdMatrixItem> Items { get; }
        /// <summary>
        /// Phase shift (degrees) of the channel's sensor against the sync signal.
        /// </summary>
        double ChannelShift { get; set; }
        /// <summary>
        /// Extra phase shift (degrees) set for the dataset, if any.
        /// </summary>
        double? AdditionalShift { get; set; }
        /// <summary>
        /// Mains phase the channel is connected to, and the phase the user wants it shown against.
        /// </summary>
        ChannelPhase ChannelPhase { get; set; }
        ChannelPhase ChannelPhaseUser { get; set; }
        CommonDataModel.TransportMatrix TransportMatrixSource { get; set; }
        /// <summary>
        /// Flight-time map of the channel (acoustic), if the device gave one.
        /// </summary>
        FlyTimeMatrix FlyMap { get; set; }
=======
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
        double MaxAmp { get; }

        /// <summary>
        /// Measurement length in seconds.
        /// </summary>
        double MeasurementLenght { get; }
        List<DevicePdMatrixItem> Items { get; }
>>>>>>> main
    }
}
