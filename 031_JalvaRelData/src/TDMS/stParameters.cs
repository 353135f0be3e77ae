using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMS
{
    /// <summary>
    /// Header block (type 0) of an IXVANOR-S (transformer monitoring) dataset: the device id, the PD parameters of
    /// its six channels (the GIS-DM family's, stPDParameters) and the transformer's readings (stTdmsParameters).
    /// Little-endian, packed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stParameters
    {
        public uint DeviceID;

        public stPDParameters PDParameters;

        public stTdmsParameters Tdms;
    }
}
