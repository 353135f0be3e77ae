using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// Acoustic records stored as cycles (raw data items above type 1): cycle type 2 + n holds samples of channel n,
    /// 16-bit signed little-endian counts; a channel's cycles follow each other in the order given.
    /// </summary>
    internal static class AcousticCycles
    {
        public static AcousticDevice Decode(IEnumerable<Tuple<int, byte[]>> cycles, uint samplingRate, float frequency, float phaseOffset, int channelMask, float mvPerCount)
        {
            var device = new AcousticDevice();
            foreach (var group in cycles.Where(c => c.Item2 != null).GroupBy(c => c.Item1 - 2).OrderBy(g => g.Key))
            {
                var channel = new AcousticChannel
                {
                    Number = group.Key,
                    SamplingRate = (int)samplingRate,
                    Frequancy = frequency,
                    Offset = phaseOffset,
                    IsEnabled = (channelMask & (1 << group.Key)) != 0
                };
                int index = 0;
                foreach (var cycle in group)
                {
                    for (int i = 0; i + 1 < cycle.Item2.Length; i += 2)
                        channel.Points.Add(new BaseAcousticPoint(BitConverter.ToInt16(cycle.Item2, i) * mvPerCount, index++, frequency, channel));
                }
                device.Add(channel);
            }
            return device;
        }
    }
}
