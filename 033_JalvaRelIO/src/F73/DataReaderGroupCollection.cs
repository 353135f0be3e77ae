using System.Collections.Generic;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// The channel groups of a device, by id, and the one it reads now.
    /// </summary>
    public class DataReaderGroupCollection
    {
        public int SelectedGroupId { get; set; }

        public Dictionary<ushort, DataReaderGroup> Groups { get; } = new Dictionary<ushort, DataReaderGroup>();
    }
}
