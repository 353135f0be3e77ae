using System.Collections.Concurrent;

namespace JalvaRel.Data
{
    /// <summary>
    /// The header readers by device type.
    /// </summary>
    public class SignalHeaderHandlerCollection : ConcurrentDictionary<string, ISignalHeaderHandler>
    {
        /// <summary>
        /// Null for a type without header reader.
        /// </summary>
        public ISignalHeaderHandler GetHandlerByType(string deviceType)
        {
            return deviceType != null && TryGetValue(deviceType, out var handler) ? handler : null;
        }
    }
}
