// Stand-in for Modbus.Device.ModbusDefaultFunction of the NModbus4 fork: the read function a register is read with
// (values are the Modbus function codes).
namespace Modbus.Device
{
    public enum ModbusDefaultFunction
    {
        ReadCoils = 1,
        ReadDiscretInputs = 2,
        ReadHoldingRegisters = 3,
        ReadInputRegisters = 4
    }
}
