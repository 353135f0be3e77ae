// Stand-in for Modbus.Data.DataStore of the NModbus4 fork: the four tables a slave serves (addresses 0 to size - 1).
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
    }
}
