using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM3V2
{
    /// <summary>
    /// Factory calibration factors of the measuring inputs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stCalibrationInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public float[] Factors;
    }
}
