using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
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
    }
}
