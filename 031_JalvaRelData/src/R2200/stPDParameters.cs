using System.Runtime.InteropServices;

namespace JalvaRel.Data.R2200
{
    /// <summary>
    /// PD part of an R2200 header: which of the nine channels are enabled, their parameters, and the measurement
    /// settings the device measured with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDParameters
    {
        public const int ChannelCount = 9;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount, ArraySubType = UnmanagedType.U1)]
        public bool[] IsEnabled;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stChPDParameters[] Param;

        public stPDSetupInfo PDSetupInfo;
    }
}
