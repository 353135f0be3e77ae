using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDM45
{
    /// <summary>
    /// One channel's setup in a CDM-15/30/45: on (non-zero), sensor sensitivity (nC per V), the scheme element it
    /// measures (1-based, 0 none), whether its reflectograms are not saved (1), the cable's propagation factor
    /// (hundredths) and length (m).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChannelInfo
    {
        public byte On;
        public float ChannelSensitivity;
        public ushort SchemeElement;
        public byte DontSaveTDR;
        public ushort Ku;
        public float CableLength;
    }
}
