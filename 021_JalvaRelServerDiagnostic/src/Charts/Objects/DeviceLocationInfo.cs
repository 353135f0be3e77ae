using System.Collections.Generic;
using JalvaRel.CommonObjects;

namespace JalvaRel.Server.Diagnostic.Charts.Objects
{
    /// <summary>
    /// A device offered for location with its channels, one of which the user selects.
    /// </summary>
    public class DeviceLocationInfo
    {
        public Device SourceDevice { get; set; }
        public List<DeviceLocationChannel> Channels { get; } = new List<DeviceLocationChannel>();

        public override string ToString() => SourceDevice?.Name;
    }
}
