using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// PD part of a CDM dataset header: PRPD table resolutions, the seconds of PRPD saved, and one table entry per
    /// channel (the tables themselves are deflate-packed ushort[phase, amplitude] blocks in the matrix block), then the
    /// mains frequency (Hz) the tables were synchronised to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDParameters
    {
        public const int ChannelCount = 6;

        public ushort PRPDTablePhaseResolution;
        public ushort PRPDTableAmplResolution;
        public UInt16 SumPRPDSecSaved;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stPDTableParam[] PDTableParam;

        public float Frequency;

        // The PDI trend thresholds (hundredths a year) and jump thresholds (%), warning then alarm.
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ushort[] PSpeed;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public ushort[] PJump;
    }
}
