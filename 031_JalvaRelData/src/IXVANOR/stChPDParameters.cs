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
    }
}
