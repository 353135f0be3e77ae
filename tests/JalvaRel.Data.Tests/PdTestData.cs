using System.Collections.Generic;

namespace JalvaRel.Data.Tests
{
    /// <summary>
    /// A device with channels of pulses given as (phase, amplitude, arrival ms), as a decoder would make it.
    /// </summary>
    static class PdTestData
    {
        public static PdChannelCollection<IComplexPulse> Device(params (double Phase, double Amp, double Toa)[][] channels)
        {
            var device = new PdChannelCollection<IComplexPulse> { MaxChannels = channels.Length };
            for (int c = 0; c < channels.Length; c++)
            {
                var channel = new PdChannel<IComplexPulse>(c, device) { IsEnabled = true, IsHF = true, MeasureLength = 1 };
                foreach (var p in channels[c])
                    channel.Add(new ComplexPulse(channel, p.Phase, p.Amp, p.Toa));
                device.Add(c, channel);
            }
            return device;
        }
    }
}
