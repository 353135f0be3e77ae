using System;

namespace JalvaRel.Data
{
    using JalvaRel.Data.RFM.Models;

    /// <summary>
    /// One signal of a reflectogram (Owner): the samples (V, every Owner.Dt ns) recorded after a trigger, why it was
    /// recorded (Type), the polarity of the pulse that triggered it and that pulse's phase (degrees). A device that
    /// averaged several records into it gives their count (AverageCount); a synchronous start gives the trigger time
    /// and the signal's offset from it.
    /// </summary>
    public class RfmDataItem
    {
        public enum RfmType
        {
            Manual,
            Amplitude,
            Expert,
            CalibrationPulse,
            PhaseJump,
            ManualSelection
        }

        public enum RfmPolarity
        {
            Positive,
            Negative,
            Diff
        }

        public RfmDataItem(Reflectogram owner)
        {
            Owner = owner;
        }

        public Reflectogram Owner { get; }

        public double[] Signal { get; set; }

        public RfmType Type { get; set; }

        public RfmPolarity Polarity { get; set; }

        public double Phase { get; set; }

        public RfmTriggerType Trigger { get; set; }

        public DateTime? TriggerTime { get; set; }

        public double TriggerOffsetNS { get; set; }

        public int? AverageCount { get; set; }
    }
}
