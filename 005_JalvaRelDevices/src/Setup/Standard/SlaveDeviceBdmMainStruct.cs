using System.Runtime.InteropServices;

namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// A slave device the BDMMain polls: type, on/off (1 = active), Modbus address and framing, polling interval and its cell on the scheme.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SlaveDeviceBdmMainStruct
    {
        public SlaveTypeBdmMainStruct Type;
        public byte IsActive;
        public byte ModbusAddress;
        public ModbusTypesBdmMainStruct ModbusType;
        public CoordinatesBdmMainStruct Coordinates;
        public ushort PollingInterval;
    }
}
