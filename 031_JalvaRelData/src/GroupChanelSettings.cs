using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// Settings of the channel group a device channel belongs to (key/value pairs of the group).
    /// </summary>
    public class GroupChanelSettings
    {
        public uint Channel { get; set; }
        public uint GroupId { get; set; }
        public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();
    }
}
