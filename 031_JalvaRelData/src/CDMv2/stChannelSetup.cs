using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// One channel's setup in a CDM-6/15/30/45: on (non-zero), the scheme element it measures (1-based, 0 none),
    /// whether its reflectograms are saved (non-zero), its cable and its charge levels in pC (PpC: 0 registration,
    /// 1 warning, 2 alarm; the VLF window takes 1 and 2).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChannelSetup
    {
        public byte On;
        public ushort SchemeElement;
        public byte SaveTDR;
        public stCableParameters CableParameters;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public ushort[] PpC;
    }
}
