using System.Runtime.InteropServices;
using JalvaRel.Data.CDM45;

namespace JalvaRel.Data.CDM30
{
    /// <summary>
    /// PD part of a CDM-30 header: CDM45.stPDParameters with 30 channels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDParameters
    {
        public const int ChannelCount = 30;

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
