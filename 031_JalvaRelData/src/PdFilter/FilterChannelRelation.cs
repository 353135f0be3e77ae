using System.Collections.Generic;

namespace JalvaRel.Data.PdFilter
{
    /// <summary>
    /// The channels the pulses of SourceChannel are checked against.
    /// </summary>
    public class FilterChannelRelation
    {
        public int SourceChannel { get; set; }

        public List<ChannelRelation> Relations { get; set; } = new List<ChannelRelation>();
    }
}
