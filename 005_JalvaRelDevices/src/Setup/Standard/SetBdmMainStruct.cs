using System.Runtime.InteropServices;

namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// The whole BDMMain setup block; it starts with the Modbus CRC16 of the block taken with those two bytes zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SetBdmMainStruct
    {
        public const int ElementCount = 64;
        public const int TextCount = 16;
        public const int SlaveDeviceCount = 16;
        public const int SensorCount = 32;

        public ushort CRC;
        public Rs485BdmMainStruct Rs485;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ElementCount)]
        public ElementBdmMainStruct[] Elements;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = TextCount)]
        public ElementTextBdmMainStruct[] Texts;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlaveDeviceCount)]
        public SlaveDeviceBdmMainStruct[] SlaveDevices;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SensorCount)]
        public TemperatureSensorBdmMainStruct[] Sensors;
    }
}
