using System;
using System.Collections.Generic;

namespace JalvaRel.Location
{
    /// <summary>
    /// The structure of a device channel's cable: length and velocity factor, the joints' distances
    /// from the start, and whom to tell the outcome (null: saved).
    /// </summary>
    public class CableStructureToolsContext
    {
        public long DeviceId { get; set; }

        public int Channel { get; set; }

        public double Len { get; set; }

        public double Vop { get; set; }

        public IEnumerable<double> Joints { get; set; }

        public Action<Exception> ErrorHandler { get; set; }
    }
}
