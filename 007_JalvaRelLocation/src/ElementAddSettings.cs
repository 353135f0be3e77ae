using System.Collections.Generic;

namespace JalvaRel.Location
{
    /// <summary>
    /// What the element dialog edits for a route node: title, distance, joint type, whether it starts a
    /// branch (Exit), its sensor, or that it is to be removed.
    /// </summary>
    public class ElementAddSettings
    {
        public string Title { get; set; }

        public double Distance { get; set; }

        public LocationTreeItemJointType JointType { get; set; }

        public bool Exit { get; set; }

        /// <summary>
        /// Whether the node carries a sensor (SelectedSensor, one of Sensors).
        /// </summary>
        public bool Sensor { get; set; }

        public IEnumerable<SensorId> Sensors { get; set; }

        public SensorId SelectedSensor { get; set; }

        public bool Remove { get; set; }
    }
}
