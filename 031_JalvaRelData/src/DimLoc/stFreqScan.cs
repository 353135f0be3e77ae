using System.Runtime.InteropServices;

namespace JalvaRel.Data.DimLoc
{
    /// <summary>
    /// A DimLoc frequency scan (dataset block 3), the layout this library gives it (little-endian, packed): the PRPD
    /// part, then per 0.5 MHz step from the start frequency the pulse rate (1/s) and the power (dBm), Steps each.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stFreqScan
    {
        public const int Steps = 1329;

        public stTunerPRPD PRPD;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Steps)]
        public float[] Pulses;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Steps)]
        public float[] Power;
    }
}
