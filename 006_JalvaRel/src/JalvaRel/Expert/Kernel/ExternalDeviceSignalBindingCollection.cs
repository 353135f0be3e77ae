using System.Collections.Generic;
using System.Linq;

namespace Jalvarel.Expert.Kernel
{
    public sealed class ExternalDeviceSignalBindingCollection
    {
        public List<ExternalDeviceSignalBinding> Items { get; set; } = new List<ExternalDeviceSignalBinding>();

        /// <summary>
        /// The first binding of the subsystem's signal key for the source device, or null.
        /// </summary>
        public ExternalDeviceSignalBinding Get(string subsystemKey, string value, long sourceDeviceKey)
        {
            return Items.FirstOrDefault(i => i.SubsystemKey == subsystemKey && i.Value == value && i.SourceDeviceKey == sourceDeviceKey);
        }
    }
}
