using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM3V2
{
    /// <summary>
    /// Initial parameters of the two bushing sets (HV, LV).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stMeasurementInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public stBaseMeasure[] BaseMeasure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public stBaseUnbalance[] BaseUnbalance;
    }
}
