using System.Collections.Concurrent;

namespace JalvaRel.IO.Core
{
    /// <summary>
    /// The status register descriptions of the device types (DeviceErrorMessageCollection), by type name.
    /// </summary>
    public class DeviceErrorMessageProcessor
    {
        public static DeviceErrorMessageProcessor Current { get; } = new DeviceErrorMessageProcessor();

        public ConcurrentDictionary<string, DeviceErrorMessageCollection> Collections { get; } = new ConcurrentDictionary<string, DeviceErrorMessageCollection>();

        /// <summary>
        /// Null for a type with no description.
        /// </summary>
        public DeviceErrorMessageCollection GetCollection(string deviceType)
        {
            return deviceType != null && Collections.TryGetValue(deviceType, out var collection) ? collection : null;
        }
    }
}
