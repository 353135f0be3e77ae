using System.Collections.Generic;

namespace JalvaRel.Location
{
    /// <summary>
    /// Title and sensors of a route node.
    /// </summary>
    public class LocationTreeItemSettings
    {
        public string Title { get; set; }

        public List<SensorDefinition> Sensors { get; set; } = new List<SensorDefinition>();
    }
}
