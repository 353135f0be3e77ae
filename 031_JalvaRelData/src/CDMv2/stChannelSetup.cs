using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// One channel's setup in a CDM-6/15/30/45: on (non-zero), the scheme element it measures (1-based, 0 none),
    /// whether its reflectograms are saved (non-zero) and its cable.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChannelSetup
    {
        public byte On;
        public ushort SchemeElement;
        public byte SaveTDR;
        public stCableParameters CableParameters;
    }
}
