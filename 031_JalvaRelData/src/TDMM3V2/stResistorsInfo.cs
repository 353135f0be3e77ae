using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM3V2
{
    /// <summary>
    /// Measuring resistors of one bushing set, per phase.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stResistorsInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] R;
    }
}
