using System.Collections.Generic;

namespace JalvaRel.Data.Online
{
    /// <summary>
    /// One frame of the live 3-D PRPD: the pulses of one record (all its parts) over Periods mains periods.
    /// </summary>
    public class PulseBufferItem
    {
        public List<Input3D> Pulses { get; } = new List<Input3D>();

        public double Periods { get; set; }
    }
}
