using Modbus.Device;

namespace JalvaRel.IO.Core
{
    /// <summary>
    /// One Modbus register (or coil/input) to read: its zero-based address, the function that reads it, and the
    /// value once read.
    /// </summary>
    public class Register
    {
        public Register(uint address, ModbusDefaultFunction function)
        {
            Address = address;
            Function = function;
        }

        public uint Address { get; }

        public ModbusDefaultFunction Function { get; set; }

        /// <summary>
        /// Null until read (or when its read failed); coils and inputs read as 0 or 1.
        /// </summary>
        public ushort? Value { get; set; }

        public override string ToString()
        {
            return $"{Function} {Address} = {Value}";
        }
    }
}
