using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Location
{
    /// <summary>
    /// A cable route as a tree of nodes, starting at the first root.
    /// </summary>
    public class LocationTree
    {
        public List<LocationTreeItem> Items { get; set; } = new List<LocationTreeItem>();

        /// <summary>
        /// Propagation velocity (VOP) the route was drawn for.
        /// </summary>
        public double Factor { get; set; } = double.NaN;

        /// <summary>
        /// A plain line of the given length: Start with the first sensor, End with the second.
        /// </summary>
        public static LocationTree Default(IEnumerable<SensorDefinition> definitions, double length)
        {
            var list = definitions?.ToList() ?? new List<SensorDefinition>();
            var start = new LocationTreeItem { Type = LocationTreeItemType.Start };
            var end = new LocationTreeItem { Type = LocationTreeItemType.End, Distance = length };
            start.Settings.Sensors.AddRange(list.Take(1));
            end.Settings.Sensors.AddRange(list.Skip(1).Take(1));
            start.Items.Add(end);
            var tree = new LocationTree();
            tree.Items.Add(start);
            tree.SetParentsDown();
            return tree;
        }

        /// <summary>
        /// Links every node to its parent (needed after loading or building a tree).
        /// </summary>
        public void SetParentsDown()
        {
            foreach (var root in Items)
            {
                root.Parent = null;
                SetParents(root);
            }
        }

        private static void SetParents(LocationTreeItem item)
        {
            foreach (var child in item.Items)
            {
                child.Parent = item;
                SetParents(child);
            }
        }

        /// <summary>
        /// The main line: the first root and then always the first child.
        /// </summary>
        public LocationTreeItem[] GetMainPath()
        {
            var path = new List<LocationTreeItem>();
            var item = Items.FirstOrDefault();
            while (item != null)
            {
                path.Add(item);
                item = item.Items.FirstOrDefault();
            }
            return path.ToArray();
        }

        /// <summary>
        /// Metres from the start of the route to the node.
        /// </summary>
        public double AbsDistance(LocationTreeItem item)
        {
            var result = 0.0;
            for (var i = item; i != null; i = i.Parent)
                result += i.Distance;
            return result;
        }

        /// <summary>
        /// Metres from the start of the route to the first node of the pair.
        /// </summary>
        public double GetOffsetTo(LocationPair pair)
        {
            return AbsDistance(pair.Item0);
        }

        /// <summary>
        /// Metres to the farthest node.
        /// </summary>
        public double MaxDistance()
        {
            return Items.Concat(Items.SelectMany(i => i.AllItems())).Select(AbsDistance).DefaultIfEmpty(0).Max();
        }
    }
}
