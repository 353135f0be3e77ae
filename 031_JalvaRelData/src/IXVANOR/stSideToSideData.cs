using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// Readings between the transformer's sides in a TDMM3F header: the load current of each phase (A).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSideToSideData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] CurrentAmpl;
    }
}
