using System.Runtime.InteropServices;

namespace JalvaRel.Data.IDR
{
    /// <summary>
    /// PD part of an IDR-10 header: the enabled channels (bit n for channel n) and the channels' parameters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDParameters
    {
        public const int ChannelCount = 3;

        public byte Channels;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stChPDParameters[] Param;

        /// <summary>
        /// Whether channel n is enabled.
        /// </summary>
        public bool this[int n] => ((Channels >> n) & 1) != 0;
    }
}
