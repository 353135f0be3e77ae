// Stand-in for Modbus.Data.ModbusDataCollection<T> of the NModbus4 fork: one table of a DataStore. As in NModbus4,
// index 0 is unused and Modbus address a is held at index a + 1.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Modbus.Data
{
    public class ModbusDataCollection<T> : Collection<T>
    {
        internal ModbusDataCollection(int size)
            : base(new List<T>(new T[size + 1]))
        {
        }
    }
}
