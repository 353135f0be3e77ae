using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM4PDv3
{
    /// <summary>
    /// The pulse filters of one channel: for each filter slot its source and whether it is on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChPDFilterSetup
    {
        public const int FilterCount = 4;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FilterCount)]
        public ushort[] Sources;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = FilterCount)]
        public byte[] EnabledFilters;
    }
}
