using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// PD part of a VMD-10 PD header: which of the six channels are on and their parameters.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDParameters
    {
        public const int ChannelCount = 6;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount, ArraySubType = UnmanagedType.U1)]
        public bool[] Channels;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stChPDParameters[] Param;
    }
}
