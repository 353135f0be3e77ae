using System.Runtime.InteropServices;

namespace JalvaRel.Data.IXVANOR.Config
{
    /// <summary>
    /// One channel's setup in a GIS-DM family setup: on (1) and the sensor's sensitivity (nC per V).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChannelInfo
    {
        public byte On;
        public float ChannelSensitivity;
    }
}
