using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR.Config
{
    /// <summary>
    /// The PD part of an IXVANOR-class device setup: its synchronisation kinds (bit 3: fibre sync) and the id of its
    /// fibre network.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDSetupInfo
    {
        public int SyncType;

        public ushort FiberNetID;

        // The recording setup of a GIS-DM family device (the calibration sets it): how channels are recorded
        // (SaveMode), mains periods recorded, the two inputs' sources, the pulse interval and width limits, the points
        // recorded of a pulse, and the channels.
        public byte SaveMode;
        public ushort ReadingSinPeriods;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public byte[] PDSource;

        public ushort PDIntervalTime;
        public ushort PDMaxWidth;
        public uint SignalPoints;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = stPDParameters.ChannelCount)]
        public stChannelInfo[] ChannelInfo;
    }
}
