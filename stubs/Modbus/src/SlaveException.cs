// Stand-in for Modbus.SlaveException of the NModbus4 fork: a slave answered with a Modbus exception reply.
using System;

namespace Modbus
{
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte slaveExceptionCode)
            : base($"Modbus slave exception: function {functionCode}, exception code {slaveExceptionCode}.")
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = slaveExceptionCode;
        }

        public byte FunctionCode { get; }

        public byte SlaveExceptionCode { get; }
    }
}
