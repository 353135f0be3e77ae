using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Modbus.Device;

namespace JalvaRel.IO.Core
{
    /// <summary>
    /// The registers to read from a device, one entry per function and address.
    /// </summary>
    public class RegisterMap : IEnumerable<Register>
    {
        private readonly Dictionary<ModbusDefaultFunction, SortedDictionary<uint, Register>> _registers = new Dictionary<ModbusDefaultFunction, SortedDictionary<uint, Register>>();

        /// <summary>
        /// A register already in the map (same function and address) is kept.
        /// </summary>
        public void Add(Register register)
        {
            if (!_registers.TryGetValue(register.Function, out var byAddress))
            {
                _registers[register.Function] = byAddress = new SortedDictionary<uint, Register>();
            }
            if (!byAddress.ContainsKey(register.Address))
            {
                byAddress.Add(register.Address, register);
            }
        }

        /// <summary>
        /// The register after the given address (see AddAddr).
        /// </summary>
        public Register Next(uint address)
        {
            return AddAddr(address, 1);
        }

        /// <summary>
        /// The register offset after the given address, read by the same function as the register at that address;
        /// null when there is none.
        /// </summary>
        public Register AddAddr(uint address, int offset)
        {
            var other = (uint)(address + offset);
            return _registers.Values
                .Where(r => r.ContainsKey(address))
                .Select(r => r.TryGetValue(other, out var register) ? register : null)
                .FirstOrDefault(r => r != null);
        }

        public IEnumerator<Register> GetEnumerator()
        {
            return _registers.OrderBy(f => f.Key).SelectMany(f => f.Value.Values).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
