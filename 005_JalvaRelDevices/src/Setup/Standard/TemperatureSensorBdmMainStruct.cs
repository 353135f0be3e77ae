using System.Runtime.InteropServices;

namespace JalvaRel.Setup.Standard
{
    /// <summary>
    /// A temperature sensor: Modbus address, serial number, phase and its cell (X, Y) on the scheme.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TemperatureSensorBdmMainStruct
    {
        public byte ModbusAddress;
        public ushort SerialNo;
        public byte X;
        public byte Y;
        public PhaseEnumBdmMainStruct Phase;
    }
}
