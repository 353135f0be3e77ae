using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDM45
{
    /// <summary>
    /// PD part of a CDM-45 header: the enabled channels (bit n of Channels for channel n), the PDI trend
    /// thresholds (PSpeed, hundredths a year) and jump thresholds (PJump, %), each warning then alarm, and the
    /// channels' parameters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDParameters
    {
        public const int ChannelCount = 45;

        public ulong Channels;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ushort[] PSpeed;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ushort[] PJump;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stChPDParameters[] Param;

        /// <summary>
        /// Whether channel n is enabled.
        /// </summary>
        public bool this[int n] => ((Channels >> n) & 1) != 0;
    }
}
