using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM4PDv3
{
    /// <summary>
    /// The whole setup block of a TDMM4PDv3 (4 PD channels), closed by the Modbus CRC16 of the bytes
    /// before it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSetup
    {
        public const int ChannelCount = 4;

        public stPDSetupInfo SetupInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stChannelSetupInfo[] Channels;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stChPDFilterSetup[] ChFilters;
        public stCDMFilterSetup CDMFilter;
        public ushort CRC;
    }
}
