using System;
using System.Collections.Generic;

namespace JalvaRel.Data.RFM
{
    /// <summary>
    /// Sorts pulses into groups of similar form; Progress reports how far it got (0..1).
    /// </summary>
    public interface IPulseGroupDetecter
    {
        event EventHandler<PulseGroupDetecterEventArgs> Progress;

        IEnumerable<IPulseGroup> Devide(double threshold, int maxGroups);
    }
}
