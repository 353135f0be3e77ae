/*
 * Groups a sequence of auto-location results under the device key and channel they belong to.
 */
using System;
using System.Collections.Generic;

namespace JalvaRel.Server.Location
{
    public sealed class AutoLocationModuleResultSet
    {
        public AutoLocationModuleResultSet(IEnumerable<AutoLocationModuleResult> results, Int64 devicekey, UInt32 channel)
        {
            // The sequence is kept as passed, so a lazy enumerable is re-evaluated on each
            // enumeration.
            this.Results = results;
            this.DeviceKey = devicekey;
            this.Channel = channel;
        }
        public IEnumerable<AutoLocationModuleResult> Results { get; private set; }
        public long DeviceKey { get; private set; }
        public UInt32 Channel { get; set; }
    }
}
