using System.Runtime.InteropServices;

namespace JalvaRel.Data.DimLoc
{
    /// <summary>
    /// The PRPD part of a DimLoc frequency scan: how it was measured and at which frequency (Freq1) or in which
    /// range (Freq1..Freq2), Hz.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stTunerPRPD
    {
        public T_Tuner_PDMeasTypes MeasType;
        public uint Freq1;
        public uint Freq2;
    }
}
