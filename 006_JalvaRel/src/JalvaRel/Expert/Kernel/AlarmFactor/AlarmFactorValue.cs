using System.Collections.Generic;
using System.Linq;

namespace Jalvarel.Expert.Kernel.AlarmFactor
{
    /// <summary>
    /// The factors one processor (Key) computed per channel.
    /// </summary>
    public sealed class AlarmFactorValue
    {
        public AlarmFactorValue(string key, AlarmFactorContext owner)
        {
            Key = key;
            Owner = owner;
        }

        public string Key { get; }

        public AlarmFactorContext Owner { get; }

        public Dictionary<uint, double> Factors { get; } = new Dictionary<uint, double>();

        /// <summary>
        /// The lowest factor over the channels (1 when there is none).
        /// </summary>
        public double MostDangerous()
        {
            return Factors.Count == 0 ? 1 : Factors.Values.Min();
        }

        /// <summary>
        /// The factor of the processor as a whole: its most dangerous channel.
        /// </summary>
        public double ProcessorFactor => MostDangerous();
    }
}
