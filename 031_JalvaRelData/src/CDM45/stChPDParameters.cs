using System.Runtime.InteropServices;

namespace JalvaRel.Data.CDM45
{
    /// <summary>
    /// One channel's PD parameters in a CDM-15/30/45 header: sensor sensitivity (nC per V), PDI (tenths of mW), Q02
    /// (mV), the trends (hundredths a year) and jumps (%) of PDI and Q02, and the positive and negative pulses
    /// counted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChPDParameters
    {
        public float ChannelSensitivity;
        public float PDI;
        public float Q02mV;
        public short PDI_t;
        public short Q02_t;
        public short PDI_j;
        public short Q02_j;
        public uint SumPDPlus;
        public uint SumPDMinus;
    }
}
