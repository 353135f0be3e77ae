// Stand-in for Modbus.Data.DataStore of the NModbus4 fork: the four tables a slave serves (addresses 0 to size - 1);
// DataStoreWrittenTo tells of each write of a master (raised by the slave while it holds SyncRoot).
using System;

namespace Modbus.Data
{
    public class DataStore
    {
        public DataStore(int size = 65535)
        {
            CoilDiscretes = new ModbusDataCollection<bool>(size);
            InputDiscretes = new ModbusDataCollection<bool>(size);
            HoldingRegisters = new ModbusDataCollection<ushort>(size);
            InputRegisters = new ModbusDataCollection<ushort>(size);
        }

        public ModbusDataCollection<bool> CoilDiscretes { get; }

        public ModbusDataCollection<bool> InputDiscretes { get; }

        public ModbusDataCollection<ushort> HoldingRegisters { get; }

        public ModbusDataCollection<ushort> InputRegisters { get; }

        public object SyncRoot { get; } = new object();

        public event EventHandler<DataStoreEventArgs> DataStoreWrittenTo;

        internal void OnWrittenTo(ModbusDataType modbusDataType, ushort startAddress, int count)
        {
            DataStoreWrittenTo?.Invoke(this, new DataStoreEventArgs(modbusDataType, startAddress, count));
        }
    }
}
