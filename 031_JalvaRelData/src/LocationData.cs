using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// The space a discharge is located in: the sensors by number, the size of the object along each axis (m) and
    /// the propagation speed (m/s for sound).
    /// </summary>
    public class LocationData
    {
        public Dictionary<int, SensorPoint> Sensors { get; } = new Dictionary<int, SensorPoint>();

        public double LX { get; set; }

        public double LY { get; set; }

        public double LZ { get; set; }

        public double SpeedOfSound { get; set; }
    }
}
