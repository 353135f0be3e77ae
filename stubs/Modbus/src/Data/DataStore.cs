// Stand-in for Modbus.Data.DataStore of the NModbus4 fork: the four tables a slave serves (addresses 0 to size - 1);
// DataStoreWrittenTo is raised after a master's write (inside SyncRoot), as in NModbus4.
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

        internal void OnWrittenTo(ushort startAddress, ModbusDataType type)
        {
            DataStoreWrittenTo?.Invoke(this, new DataStoreEventArgs(startAddress, type));
        }
    }
}
