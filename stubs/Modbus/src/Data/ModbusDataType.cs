// Stand-in for Modbus.Data.ModbusDataType of the NModbus4 fork: the table a DataStore event is about.
namespace Modbus.Data
{
    public enum ModbusDataType
    {
        HoldingRegister,
        InputRegister,
        Coil,
        Input
    }
}
