using System;
using System.Collections.Generic;
using System.Linq;
using Modbus.Device;

namespace JalvaRel.IO.Core
{
    /// <summary>
    /// Reads the registers of a RegisterMap, joining neighbouring addresses of one function into one request.
    /// </summary>
    public class RegisterReader
    {
        private const int MaxRegisters = 125;
        private const int MaxBits = 2000;

        /// <summary>
        /// When set, every register is read with this function.
        /// </summary>
        public ModbusDefaultFunction? ForceFunctionControl { get; set; }

        /// <summary>
        /// Stop at the first request that fails (a device that does not answer); otherwise go on with the next.
        /// </summary>
        public bool Terminate { get; set; }

        /// <summary>
        /// Fills the values of the map's registers; a register whose request failed stays null. Returns the map.
        /// </summary>
        public RegisterMap Read(byte slaveAddress, RegisterMap map, ModbusMaster master)
        {
            foreach (var group in map.GroupBy(r => ForceFunctionControl ?? r.Function))
            {
                var function = group.Key;
                var limit = function == ModbusDefaultFunction.ReadCoils || function == ModbusDefaultFunction.ReadDiscretInputs ? MaxBits : MaxRegisters;
                foreach (var request in Split(group.OrderBy(r => r.Address).ToList(), limit))
                {
                    var start = (ushort)request[0].Address;
                    var count = (ushort)(request[request.Count - 1].Address - start + 1);
                    try
                    {
                        var values = ReadValues(master, function, slaveAddress, start, count);
                        foreach (var register in request)
                        {
                            register.Value = values[(int)(register.Address - start)];
                        }
                    }
                    catch (Exception)
                    {
                        if (Terminate)
                        {
                            return map;
                        }
                    }
                }
            }
            return map;
        }

        /// <summary>
        /// Runs of consecutive addresses, each at most limit long.
        /// </summary>
        private static IEnumerable<List<Register>> Split(List<Register> registers, int limit)
        {
            var run = new List<Register>();
            foreach (var register in registers)
            {
                if (run.Count > 0 && (register.Address != run[run.Count - 1].Address + 1 || run.Count == limit))
                {
                    yield return run;
                    run = new List<Register>();
                }
                run.Add(register);
            }
            if (run.Count > 0)
            {
                yield return run;
            }
        }

        private static ushort[] ReadValues(ModbusMaster master, ModbusDefaultFunction function, byte slaveAddress, ushort start, ushort count)
        {
            switch (function)
            {
                case ModbusDefaultFunction.ReadCoils:
                    return master.ReadCoils(slaveAddress, start, count).Select(b => (ushort)(b ? 1 : 0)).ToArray();
                case ModbusDefaultFunction.ReadDiscretInputs:
                    return master.ReadInputs(slaveAddress, start, count).Select(b => (ushort)(b ? 1 : 0)).ToArray();
                case ModbusDefaultFunction.ReadInputRegisters:
                    return master.ReadInputRegisters(slaveAddress, start, count);
                default:
                    return master.ReadHoldingRegisters(slaveAddress, start, count);
            }
        }
    }
}
