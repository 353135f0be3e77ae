// Stand-in for Modbus.Data.DataStoreEventArgs of the NModbus4 fork: which table a master wrote, and from which address.
using System;

namespace Modbus.Data
{
    public class DataStoreEventArgs : EventArgs
    {
        public DataStoreEventArgs(ushort startAddress, ModbusDataType modbusDataType)
        {
            StartAddress = startAddress;
            ModbusDataType = modbusDataType;
        }

        public ushort StartAddress { get; }

        public ModbusDataType ModbusDataType { get; }
    }
}
