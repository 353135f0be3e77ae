using System.Collections.Generic;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// Channels a device reads together, by channel number.
    /// </summary>
    public class DataReaderGroup
    {
        public ushort Id { get; set; }

        public Dictionary<uint, DataReaderGroupChannel> Channels { get; } = new Dictionary<uint, DataReaderGroupChannel>();
    }
}
