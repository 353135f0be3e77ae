using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// The bushing readings of one transformer side in a TDMM3F header: the unbalance (Gamma, hundredths of %) and
    /// its phase (hundredths of a degree) and trend (fifths of a time a year), the temperature factor of the
    /// unbalance (KT, 0.002 %/°C) and of its phase (KTPhase, 1.5 °/year), the bushings' capacitances (tenths of pF)
    /// and loss tangents (hundredths of %), the test source's amplitudes (tenths of mA) and phases (hundredths of a
    /// degree), the frequency (Hz) and the temperature (°C + 70).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stTrSideParameters
    {
        public short Gamma;
        public short GammaPhase;
        public short Trend;
        public short KT;
        public short KTPhase;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public short[] C;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public short[] tg;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public ushort[] SourceAmplitude;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public short[] SourcePhase;

        public float Frequency;
        public byte Temperature;
    }
}
