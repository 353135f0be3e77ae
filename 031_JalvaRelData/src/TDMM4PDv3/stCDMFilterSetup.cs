using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM4PDv3
{
    /// <summary>
    /// The device-wide FIR filter block (13 Q15 taps and the DC-gain exponent), kept as the device
    /// stores it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stCDMFilterSetup
    {
        public ushort DCGain;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        public short[] Taps;
    }
}
