using System.Collections.Generic;
using JalvaRel.Reporting;

namespace JalvaRel.Server.DB
{
    /// <summary>
    /// Extension for channel, contains runtime information
    /// </summary>
    public class DeviceChannelInfo
    {
        public Dictionary<int, int> States { get; set; }
        public SavedReport Info { get; set; }
    }
}
