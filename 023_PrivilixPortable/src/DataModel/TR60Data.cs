using JalvaRel.Data;
using System;

namespace Privilix.Portable.DataModel
{
    /// <summary>
    /// The pulses of one recording and its time.
    /// </summary>
    public class TR60Data
    {
        public IPdDevice<IComplexPulse> Data { get; set; }

        public DateTime Time { get; set; }
    }
}
