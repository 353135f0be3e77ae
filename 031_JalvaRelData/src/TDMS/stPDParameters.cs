using System.Runtime.InteropServices;
using JalvaRel.Data.IXVANOR;

namespace JalvaRel.Data.TDMS
{
    /// <summary>
    /// PD part of an IXVANOR-S header: the enabled channels (bit n for channel n), the read times of channels 1-3
    /// and 4-6 (ms; the pulses per second are SumPDAmpl over them) and the channels' parameters (the GIS-DM
    /// family's stChPDParameters).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDParameters
    {
        public const int ChannelCount = 6;

        public uint Channels;
        public uint StopRead1;
        public uint StopRead2;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stChPDParameters[] Param;
    }
}
