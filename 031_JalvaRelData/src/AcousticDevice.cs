using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaRel.Data
{
    /// <summary>
    /// The acoustic waveform channels of a dataset.
    /// </summary>
    public class AcousticDevice : List<AcousticChannel>
    {
        /// <summary>
        /// Peaks closer than this many samples count as one pulse in ToPdDevice.
        /// </summary>
        private const int PeakRange = 48;

        /// <summary>
        /// Adds a channel and makes this device its owner (collection initializers call it too).
        /// </summary>
        public new void Add(AcousticChannel channel)
        {
            channel.Owner = this;
            base.Add(channel);
        }

        public string DeviceType { get; set; }

        public DateTime Time { get; set; }

        /// <summary>
        /// The electric (HF) PD measured with the sound, by channel; null when the dataset has none.
        /// </summary>
        public IPdDevice<IComplexPulse> ElecticPD { get; set; }

        /// <summary>
        /// The sensor positions and the space for locating the source; without sensors when the dataset gives none.
        /// </summary>
        public LocationData LocationInfo { get; set; } = new LocationData();

        public bool HasLocationInfo => LocationInfo != null && LocationInfo.Sensors.Count > 0;

        /// <summary>
        /// Set when a view no longer wants the device; ToPdDevice then stops.
        /// </summary>
        public bool ConvertionAborted { get; set; }

        /// <summary>
        /// The acoustic PD as pulses: the peaks (within PeakRange samples) of each enabled channel, with the phase
        /// and time of their sample, on channels of the same numbers. Throws OperationCanceledException once
        /// ConvertionAborted is set.
        /// </summary>
        public IPdDevice<IComplexPulse> ToPdDevice()
        {
            var frequency = this.Select(c => c.Frequancy).FirstOrDefault(f => f > 0);
            var result = new PdChannelCollection<IComplexPulse> { Period = frequency > 0 ? 1 / frequency : 0.02 };
            foreach (var source in this.Where(c => c.IsEnabled))
            {
                var channel = new PdChannel<IComplexPulse>(source.Number, result) { IsEnabled = true, MeasureLength = source.Points.Count > 0 ? source.Points[source.Points.Count - 1].Time : 0 };
                foreach (var peak in AcousticChannel.FindPeaks(source.Points, PeakRange))
                {
                    if (ConvertionAborted)
                        throw new OperationCanceledException();
                    channel.Add(new ComplexPulse(channel, peak.Phase, peak.Amplitude, peak.Time * 1000));
                }
                result.Add(source.Number, channel);
            }
            return result;
        }
    }
}
