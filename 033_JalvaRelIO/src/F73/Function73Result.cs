using System;
using JalvaRel.IO.Core;
using Modbus.Device;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// Result of a function-73 read: the device configuration (command 1) when it changed, with its CRC, and the time
    /// it was read at.
    /// </summary>
    public class Function73Result : IExecutionResult
    {
        public DateTime Time { get; set; }

        public byte[] Config { get; set; }

        public int ConfigCrc { get; set; }

        /// <summary>
        /// The master the result was read on (the reader's CurrentMaster then).
        /// </summary>
        public ModbusMaster Master { get; set; }
    }
}
