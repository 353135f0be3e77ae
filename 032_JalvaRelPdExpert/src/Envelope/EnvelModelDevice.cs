using System.Collections.Generic;
using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// A device (sensor set) taking part in a pattern comparison: its allowed channels, current and
    /// previous data.
    /// </summary>
    public class EnvelModelDevice
    {
        public long UniqueId { get; set; }
        public HashSet<int> AllowedChannels { get; set; } = new HashSet<int>();
        public IPdDevice<IComplexPulse> CurrentData { get; set; }
        public IPdDevice<IComplexPulse> PreviousData { get; set; }
    }
}
