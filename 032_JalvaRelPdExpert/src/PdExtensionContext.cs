using System;
using System.Collections.Generic;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// What a PD extension gets: the device, its data set and pulses, the expert settings, the
    /// database connection and the window that runs it.
    /// </summary>
    public class PdExtensionContext
    {
        public long DeviceId { get; set; }
        public string DeviceName { get; set; }
        public string FullDeviceName { get; set; }
        public string DeviceType { get; set; }
        public Dictionary<int, string> ChannelNames { get; set; }
        public string MySqlConnectionString { get; set; }
        public PdExpertSettings PdExpertSettings { get; set; }
        public DateTime DataSetTime { get; set; }
        public IPdDevice<IComplexPulse> PdDevice { get; set; }
        public object Caller { get; set; }
    }
}
