using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data.PdFilter
{
    /// <summary>
    /// The relations of a filter, one row per source channel.
    /// </summary>
    public class FilterChannelRelationCollection
    {
        public List<FilterChannelRelation> Items { get; set; } = new List<FilterChannelRelation>();

        /// <summary>
        /// Every channel of 0..maxChannels-1 related to every other one (and not to itself).
        /// </summary>
        public static FilterChannelRelationCollection Default(int maxChannels)
        {
            var result = new FilterChannelRelationCollection();
            for (int source = 0; source < maxChannels; source++)
            {
                result.Items.Add(new FilterChannelRelation
                {
                    SourceChannel = source,
                    Relations = Enumerable.Range(0, maxChannels)
                        .Select(c => new ChannelRelation { Channel = c, IsChecked = c != source, IsEnabled = c != source })
                        .ToList()
                });
            }
            return result;
        }

        /// <summary>
        /// The channels the pulses of source are checked against.
        /// </summary>
        public IEnumerable<int> RelatedTo(int source)
        {
            var row = Items.FirstOrDefault(r => r.SourceChannel == source);
            if (row == null)
                return Enumerable.Empty<int>();
            return row.Relations.Where(r => r.IsChecked && r.IsEnabled && r.Channel != source).Select(r => r.Channel);
        }
    }
}
