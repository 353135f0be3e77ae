using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace JalvaRel.Location
{
    /// <summary>
    /// A section of a route between two nodes with sensors, for locating PD between the two sensors:
    /// its length, the located pulse counts along it (metres from Item0, count) and whether the source
    /// lies at one of its ends.
    /// </summary>
    public class LocationPair
    {
        public LocationPair(LocationTreeItem item0, LocationTreeItem item1, double distance)
        {
            Item0 = item0;
            Item1 = item1;
            Distance = distance;
        }

        public LocationTreeItem Item0 { get; }

        public LocationTreeItem Item1 { get; }

        /// <summary>
        /// Metres between the two nodes.
        /// </summary>
        public double Distance { get; }

        public bool IsAllSensorsEnabled => new[] { Item0, Item1 }.Where(i => i != null).SelectMany(i => i.Settings.Sensors).All(s => s.IsEnabled);

        public List<Point> CountDestribution { get; } = new List<Point>();

        public bool IsExitRelated { get; set; }
    }
}
