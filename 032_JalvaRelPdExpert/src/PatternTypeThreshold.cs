using JalvaRel.Data;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// The gates a classified pattern must pass, for one usage, before it is reported as its
    /// mapping's defect level.
    /// </summary>
    public class PatternTypeThreshold
    {
        public ExpertUsage Usage { get; set; }
        public bool IsDisabled { get; set; }

        /// <summary>Smallest pulse rate (pulses per second) for a measured matrix.</summary>
        public double PPSThresholdFull { get; set; }
        /// <summary>Fewer pulses step the defect down a level.</summary>
        public int PulseCountThreshold { get; set; }
        /// <summary>Smallest 50/100 Hz ratio for a defect (0: not checked).</summary>
        public double F12Threshold { get; set; }
        /// <summary>Compare the mean amplitude instead of Q02.</summary>
        public bool UseAvgAmp { get; set; }
        /// <summary>Smallest gap between the largest amplitude and the noise level.</summary>
        public double? NoiseAmpGap { get; set; }
        /// <summary>The noise gap is enforced only below this noise level.</summary>
        public double? NoiseAmpGapUsage { get; set; }
        /// <summary>Lower amplitudes step the defect down a level.</summary>
        public double AmpThreshold { get; set; }
        /// <summary>Higher amplitudes make the defect dangerous.</summary>
        public double? AmpThresholdAlarm { get; set; }

        /// <summary>
        /// The threshold to apply for a matrix that brings its own thresholds: its amplitude and
        /// pulse count replace these where set. Without them this threshold applies as it is.
        /// </summary>
        public PatternTypeThreshold Check(ExpertThreshold eth)
        {
            if (eth == null)
                return this;
            var result = (PatternTypeThreshold)MemberwiseClone();
            if (eth.Amp > 0)
                result.AmpThreshold = eth.Amp;
            if (eth.Count > 0)
                result.PulseCountThreshold = eth.Count;
            return result;
        }
    }
}
