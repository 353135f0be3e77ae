namespace JalvaRel.Data
{
    /// <summary>
    /// The trigger windows of a reflectogram recording: pulses of either polarity start a record when their phase
    /// (degrees) and amplitude (V) fall inside the window of that polarity, if it is set.
    /// </summary>
    public class ReflectogramParameters
    {
        public class Range
        {
            public double Min { get; set; }

            public double Max { get; set; }
        }

        public bool HasPositiveRange { get; set; }

        public Range PhaseRangePositive { get; set; } = new Range();

        public Range AmpRangePositive { get; set; } = new Range();

        public bool HasNegativeRange { get; set; }

        public Range PhaseRangeNegative { get; set; } = new Range();

        public Range AmpRangeNegative { get; set; } = new Range();
    }
}
