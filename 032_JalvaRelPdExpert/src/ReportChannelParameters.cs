using System.Collections.Generic;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The device's warning and alarm thresholds of the trend (a year) and the jump (%) of PDI and Q02, and each
    /// channel's values (by channel number), from a measurement's header.
    /// </summary>
    public class ReportChannelParameters : Dictionary<int, ReportChannelData>
    {
        public enum Parameter
        {
            PdiWarning,
            PdiAlarm,
            Q02Warning,
            Q02Alarm
        }

        public float TrendWarning { get; set; }

        public float TrendAlarm { get; set; }

        public float JumpWarning { get; set; }

        public float JumpAlarm { get; set; }

        /// <summary>
        /// Whether the channel's PDI or Q02 reaches the warning or alarm level, by its trend or its jump; a threshold
        /// of 0 and a value of 0 (the device's alarm off) never do. data is the channel's values (null for a channel
        /// not in the header).
        /// </summary>
        public bool HasAlarm(int channel, Parameter parameter, out ReportChannelData data)
        {
            if (!TryGetValue(channel, out data))
                return false;
            var alarm = parameter == Parameter.PdiAlarm || parameter == Parameter.Q02Alarm;
            var pdi = parameter == Parameter.PdiAlarm || parameter == Parameter.PdiWarning;
            var trend = pdi ? data.TrendPdi : data.TrendQ02;
            var jump = pdi ? data.JumpPdi : data.JumpQ02;
            return Reaches(trend, alarm ? TrendAlarm : TrendWarning) || Reaches(jump, alarm ? JumpAlarm : JumpWarning);
        }

        private static bool Reaches(float value, float threshold)
        {
            return threshold > 0 && value > 0 && value >= threshold;
        }
    }
}
