using System.Collections.Generic;

namespace JalvaRel.Data.Processing
{
    /// <summary>
    /// Result of a 3-D discharge location in a machine: the located sources, the sensor pack they were located with
    /// and the grid (MX x MY x MZ cells) their density is drawn on.
    /// </summary>
    public class MotorLocationResult
    {
        public PDSensorPack Pack { get; set; }

        public List<SensorPoint> Result { get; set; } = new List<SensorPoint>();

        public int MX { get; set; } = 32;

        public int MY { get; set; } = 32;

        public int MZ { get; set; } = 32;

        public MotorLocationResultType Type { get; set; }
    }
}
