using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Location
{
    /// <summary>
    /// All routes of a measurement folder, by channel key.
    /// </summary>
    public class LocationTreeWrappeerCollection
    {
        public List<LocationTreeWrappeer> Items { get; set; } = new List<LocationTreeWrappeer>();

        /// <summary>
        /// The entry for exactly these channels, or null.
        /// </summary>
        public LocationTreeWrappeer GetWrapper(params uint[] channels)
        {
            return Items.FirstOrDefault(w => w.ChannelKey != null && w.ChannelKey.SequenceEqual(channels));
        }

        /// <summary>
        /// Stores the route and velocity for the channels, adding an entry when there is none.
        /// </summary>
        public void SetTree(LocationTree tree, double vop, params uint[] channels)
        {
            var wrapper = GetWrapper(channels);
            if (wrapper == null)
            {
                wrapper = new LocationTreeWrappeer { ChannelKey = channels.ToArray() };
                Items.Add(wrapper);
            }
            wrapper.Tree = tree;
            wrapper.VOP = vop;
        }
    }
}
