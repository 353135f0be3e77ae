using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// The channels' setup of a CDM-6/15/30/45.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDSetupInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = stPDParameters.ChannelCount)]
        public stChannelSetup[] ChannelSetup;
    }
}
