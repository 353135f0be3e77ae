using System.Runtime.InteropServices;

namespace JalvaRel.Data.IDR
{
    /// <summary>
    /// One channel's PD parameters in an IDR-10 header: sensor sensitivity (nC per V), PDI (tenths of mW), Q02 (mV)
    /// and the trends of PDI and Q02 (hundredths a year).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChPDParameters
    {
        public float ChannelSensitivity;
        public float PDI;
        public float Q02mV;
        public short PDI_t;
        public short Q02_t;
    }
}
