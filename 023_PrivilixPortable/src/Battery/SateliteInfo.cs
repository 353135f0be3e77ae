using System.Collections.Generic;

namespace Privilix.Portable.Battery
{
    /// <summary>
    /// One satellite reading of a device: a group per navigation system (GPS, GLONASS).
    /// </summary>
    public class SateliteInfo
    {
        public List<SateliteGroup> Groups { get; } = new List<SateliteGroup>();
    }
}
