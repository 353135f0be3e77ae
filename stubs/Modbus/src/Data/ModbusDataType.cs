// Stand-in for Modbus.Data.ModbusDataType of the NModbus4 fork: the four tables of a DataStore.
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
