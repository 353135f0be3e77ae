using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDMv2
{
    /// <summary>
    /// One channel's PRPD table in a CDM dataset: on/off, amplitude range (±MaxVoltage), averaged periods, PDI and
    /// Q02 (mV), and where its packed table lies in the matrix block (byte shift and packed size); then the channel's
    /// sensor sensitivity (nC per V), the trends (hundredths a year) and jumps (%) of PDI and Q02, the positive and
    /// negative pulses counted, the reflectogram blocks saved and the rated voltage of the object (kV).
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
        public float ChannelSensitivity;
        public short PDI_t;
        public short Q02_t;
        public short PDI_j;
        public short Q02_j;
        public uint SumPDPlus;
        public uint SumPDMinus;
        public ushort TDRBlocks;
        public float RatedVoltage;
    }
}
