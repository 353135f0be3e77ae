using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// Header of the averaged PRPD tables block (type 4) of a GIS-DM class dataset: table resolutions and one entry per
    /// channel; the tables follow it as packed cells (phase byte, amplitude byte, 16-bit count).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stAvgPDTables
    {
        public const int ChannelCount = 8;

        public ushort PRPDTablePhaseResolution;
        public ushort PRPDTableAmplResolution;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ChannelCount)]
        public stAvgPDTableParam[] PDTableParam;
    }
}
