using System;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// One channel's PD parameters in a VMD-10 PD header: the sensor kind (0 and 2 HF, otherwise UHF), its
    /// sensitivity (nC per V), PDI (tenths of mW for HF, the energy for UHF) and Q02 (mV; dBm for UHF).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChPDParameters
    {
        public byte PDSource;
        public float ChannelSensitivity;
        public float PDI;
        public float Q02mV;
    }
}
