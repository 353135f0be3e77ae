using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM3V2
{
    /// <summary>
    /// Initial (base) unbalance of one bushing set: amplitude (%) and phase (degrees).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stBaseUnbalance
    {
        public float Amplitude;
        public float Phase;
    }
}
