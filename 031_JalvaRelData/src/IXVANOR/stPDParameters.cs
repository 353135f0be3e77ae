using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// PD part of an IXVANOR-class dataset header: the enabled channels (bit n for channel n), how long channels 0-2
    /// (StopRead1) and 3-5 (StopRead2) were measured, ms, and the parameters of each channel.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDParameters
    {
        public const int ChannelCount = 6;

        public UInt64 Channels;
        public uint StopRead1;
        public uint StopRead2;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stChPDParameters[] Param;

        // The phase shift of the measurement (degrees) that the application sets when it compresses a folder; whether
        // the PD measurement runs (1 stopped, 2 running) and the voltage rise rate thresholds (hundredths of V/s).
        public short PhaseShift;
        public byte State;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ushort[] PSpeed;
    }
}
