using System.Linq;

namespace JalvaRel.Data.VMD10
{
    /// <summary>
    /// Turns a VMD-10 PD measurement into PD data: one enabled channel per channel of the measurement, with its
    /// pulses.
    /// </summary>
    public static class PdDataConverter
    {
        /// <summary>
        /// Null for no measurement.
        /// </summary>
        public static PdChannelCollection<IComplexPulse> GetPdChannelCollection(stPDMeasurementFull measurement)
        {
            if (measurement == null)
                return null;
            var result = new PdChannelCollection<IComplexPulse>();
            if (measurement.Frequency > 0)
                result.Period = 1.0 / measurement.Frequency;
            foreach (var source in measurement.Channels ?? new stPDChannelFull[0])
            {
                var channel = new PdChannel<IComplexPulse>(source.Number, result)
                {
                    IsEnabled = true,
                    IsHF = source.IsHF,
                    Sens = source.Sens,
                    MeasurementType = source.IsHF ? MeasurementType.HF : MeasurementType.UHF
                };
                channel.AddRange((source.Pulses ?? new stPDPulse[0]).Select(p => (IComplexPulse)new ComplexPulse(channel, p.Phase, p.Amplitude, p.Time)));
                result.Add(source.Number, channel);
            }
            return result;
        }
    }
}
