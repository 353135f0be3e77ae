using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM3V2
{
    /// <summary>
    /// Device identity and its serial link: number, Modbus address, baud rate and parity.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stSetupInfo
    {
        public uint DeviceNumber;
        public byte DeviceNumber_Addr;
        public byte BaudRate;
        public byte PortParity;
    }
}
