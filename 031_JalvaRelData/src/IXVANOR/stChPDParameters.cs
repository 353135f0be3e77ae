using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// One channel of an IXVANOR-class dataset header: its PD source (0 HF, amplitudes in mV; 1 UHF, in dBm), the
    /// sensitivity of its sensor (nC per V), the pulses counted (SumPDAmpl), PDI (tenths), Q0.2 (mV, dBm for UHF) and
    /// energy, their trends (hundredths a year) and jumps (%).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChPDParameters
    {
        public byte PDSource;
        public float ChannelSensitivity;
        public uint SumPDAmpl;
        public float PDI;
        public float Q02mV;
        public float Energy;
        public short PDI_t;
        public short Q02_t;
        public short PDI_j;
        public short Q02_j;

        // Then the device's own figures that the export hands on: Q02 of the positive and negative pulses (mV), the
        // voltage points of its PD rules (kV: PDI- and PDI+ points 1 and 2, Q02 sign limit 4, PDL limit 5), PDI of the
        // positive and negative pulses, the sum of the positive pulses, whether the channel runs (1 stopped, 2 running)
        // and the energy factor.
        public float Q02Plus;
        public float Q02Minus;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public float[] P;

        public float PDIPlus;
        public float PDIMinus;
        public uint SumPDPlus;
        public byte State;
        public float Coeff;
    }
}
