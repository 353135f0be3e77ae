using System.Collections.Generic;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// The pulse groups of several sensors (one group a channel of a device) that a location works on together.
    /// </summary>
    public class PulseGroupCollection
    {
        public List<PulseGroup> Items { get; } = new List<PulseGroup>();
    }
}
