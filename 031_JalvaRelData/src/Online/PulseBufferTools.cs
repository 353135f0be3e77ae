using System.Collections.Generic;

namespace JalvaRel.Data.Online
{
    public static class PulseBufferTools
    {
        /// <summary>
        /// The pulses of the frame the 3-D view draws next.
        /// </summary>
        public static IEnumerable<Input3D> GetPulses(PulseBuffer buffer)
        {
            return buffer.Current();
        }
    }
}
