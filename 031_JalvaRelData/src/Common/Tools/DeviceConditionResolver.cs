using System.Collections.Generic;

namespace JalvaRel.Data.Common.Tools
{
    /// <summary>
    /// The status register of some device types (Register, its one-based Modbus number) and the messages of its
    /// bits.
    /// </summary>
    public class DeviceConditionResolver
    {
        public List<string> SupportedDevices { get; set; } = new List<string>();

        public int Register { get; set; }

        public List<DeviceConditionMessage> Messages { get; set; } = new List<DeviceConditionMessage>();
    }
}
