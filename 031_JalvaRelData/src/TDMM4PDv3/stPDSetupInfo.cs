using System.Runtime.InteropServices;

namespace JalvaRel.Data.TDMM4PDv3
{
    /// <summary>
    /// Device-wide setup of a TDMM4PDv3: number, serial and network links, Modbus address and protocol,
    /// and the sync source (SyncType bits 0..3: Ch1, Power, Pt1, Pt2), phase shifts and frequency.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPDSetupInfo
    {
        public uint DeviceNumber;
        public uint usart_settings;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] mac_address;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] ip_address;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] ip_netmask;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] ip_gateway;
        public ushort ip_port;
        public byte modbus_addr;
        public byte ModBusProtocol;
        public byte SyncType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public ushort[] PhShifts;
        public ushort DoCalcPowerShift;
        public float SyncFrequency;
    }
}
