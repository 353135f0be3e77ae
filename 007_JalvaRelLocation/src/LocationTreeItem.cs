using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace JalvaRel.Location
{
    /// <summary>
    /// A node of a cable route. Distance is measured from the parent node; the first child
    /// continues the line, further children are branches.
    /// </summary>
    public class LocationTreeItem
    {
        public LocationTreeItemType Type { get; set; } = LocationTreeItemType.Element;

        public LocationTreeItemJointType JointType { get; set; }

        /// <summary>
        /// Metres from the parent node.
        /// </summary>
        public double Distance { get; set; }

        public LocationTreeItemSettings Settings { get; set; } = new LocationTreeItemSettings();

        public List<LocationTreeItem> Items { get; set; } = new List<LocationTreeItem>();

        /// <summary>
        /// Set by <see cref="LocationTree.SetParentsDown"/>, <see cref="Insert"/> and
        /// <see cref="Remove"/>.
        /// </summary>
        [XmlIgnore]
        public LocationTreeItem Parent { get; set; }

        /// <summary>
        /// Every node below this one, depth first.
        /// </summary>
        public IEnumerable<LocationTreeItem> AllItems()
        {
            return Items.SelectMany(i => new[] { i }.Concat(i.AllItems()));
        }

        /// <summary>
        /// Adds a node at the distance from this one. With next (a child of this node) the new
        /// node goes between the two and next keeps its place on the cable; without it the new
        /// node starts a branch.
        /// </summary>
        public LocationTreeItem Insert(LocationTreeItem next, double distance)
        {
            var item = new LocationTreeItem { Distance = distance, Parent = this };
            var index = next == null ? -1 : Items.IndexOf(next);
            if (index < 0)
            {
                Items.Add(item);
                return item;
            }
            Items[index] = item;
            next.Distance -= distance;
            next.Parent = item;
            item.Items.Add(next);
            return item;
        }

        /// <summary>
        /// Takes the node out of the route; its children move to its parent and keep their place
        /// on the cable. A node without parent (the start) stays.
        /// </summary>
        public void Remove()
        {
            if (Parent == null)
                return;
            var index = Parent.Items.IndexOf(this);
            Parent.Items.RemoveAt(index);
            foreach (var child in Items)
            {
                child.Distance += Distance;
                child.Parent = Parent;
            }
            Parent.Items.InsertRange(index, Items);
            Parent = null;
        }
    }
}
