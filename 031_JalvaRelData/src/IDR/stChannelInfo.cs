using System.Runtime.InteropServices;

namespace JalvaRel.Data.IDR
{
    /// <summary>
    /// One channel's setup in an IDR-10: on (non-zero) and the sensor's sensitivity (nC per V).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stChannelInfo
    {
        public byte On;
        public float ChannelSensitivity;
    }
}
