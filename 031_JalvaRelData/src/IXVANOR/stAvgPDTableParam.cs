using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR
{
    /// <summary>
    /// One channel of the averaged PRPD tables: on/off, amplitude range, averaged periods, amplitude, PDI, energy and
    /// Q02 (mV), and the packed size of its table in bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stAvgPDTableParam
    {
        public byte On;
        public float Min;
        public float Max;
        public uint PRPDAvgs;
        public float Amplitude;
        public float PDI;
        public float Energy;
        public float Q02mV;
        public uint PRPDPackedSize;
    }
}
