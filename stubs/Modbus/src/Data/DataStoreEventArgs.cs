// Stand-in for Modbus.Data.DataStoreEventArgs of the NModbus4 fork: which table and addresses a master wrote.
using System;

namespace Modbus.Data
{
    public class DataStoreEventArgs : EventArgs
    {
        public DataStoreEventArgs(ModbusDataType modbusDataType, ushort startAddress, int count)
        {
            ModbusDataType = modbusDataType;
            StartAddress = startAddress;
            Count = count;
        }

        public ModbusDataType ModbusDataType { get; }

        public ushort StartAddress { get; }

        public int Count { get; }
    }
}
