using System.Collections.Generic;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// The pulse groups of several sensors (one a channel) gathered for location.
    /// </summary>
    public class PulseGroupCollection
    {
        public List<PulseGroup> Items { get; } = new List<PulseGroup>();
    }
}
