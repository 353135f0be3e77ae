using System.Collections.Generic;

namespace JalvaRel.Data.Common.Tools
{
    /// <summary>
    /// The device status registers whose bits tell device errors, one entry per group of device types
    /// (deviceerrormessages.xml beside the application).
    /// </summary>
    public class DeviceConditionResolvers
    {
        public List<DeviceConditionResolver> Items { get; set; } = new List<DeviceConditionResolver>();
    }
}
