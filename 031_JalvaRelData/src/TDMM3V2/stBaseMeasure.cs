using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM3V2
{
    /// <summary>
    /// Initial (base) measurement of one bushing set: capacitance and loss tangent per phase.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stBaseMeasure
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] C;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] Tg;
    }
}
