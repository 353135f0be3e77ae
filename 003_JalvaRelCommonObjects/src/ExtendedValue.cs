using System;

namespace JalvaRel.CommonObjects
{
    /// <summary>
    /// A signal value as the data source reports it: where it comes from, when, and its state.
    /// </summary>
    [Serializable]
    public class ExtendedValue
    {
        public long DeviceId { get; set; }

        public long SignalId { get; set; }

        /// <summary>
        /// Register address of the signal within its device.
        /// </summary>
        public int Address { get; set; }

        public double Value { get; set; }

        public int State { get; set; }

        public DateTime Time { get; set; }
    }
}
