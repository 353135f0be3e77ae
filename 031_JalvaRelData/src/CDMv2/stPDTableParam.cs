using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// One channel's PRPD table in a CDM dataset: on/off, amplitude range (±MaxVoltage), averaged periods, PDI and
    /// Q02 (mV), and where its packed table lies in the matrix block (byte shift and packed size).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDTableParam
    {
        public byte On;
        public float MaxVoltage;
        public uint PRPDAvgs;
        public float PDI;
        public float Q02mV;
        public uint PackedTableShift;
        public uint PackedTableSize;
    }
}
