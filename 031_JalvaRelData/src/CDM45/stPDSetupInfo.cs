using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDM45
{
    /// <summary>
    /// The channels' setup of a CDM-45.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDSetupInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = stPDParameters.ChannelCount)]
        public stChannelInfo[] ChannelInfo;
    }
}
