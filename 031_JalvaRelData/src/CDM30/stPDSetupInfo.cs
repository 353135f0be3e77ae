using System.Runtime.InteropServices;
using JalvaRel.Data.CDM45;

namespace JalvaRel.Data.CDM30
{
    /// <summary>
    /// The channels' setup of a CDM-30.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDSetupInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = stPDParameters.ChannelCount)]
        public stChannelInfo[] ChannelInfo;
    }
}
