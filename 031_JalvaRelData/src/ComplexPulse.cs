using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// A pulse as the signal handlers decode it from a dataset: phase (degrees), amplitude in its channel's unit and
    /// arrival time (ms from the start of the measurement), with its form when the device kept one.
    /// </summary>
    public class ComplexPulse : IComplexPulse, IPulseSource
    {
        private readonly double _phase;

        public ComplexPulse(PdChannel<IComplexPulse> owner, double phase, double amplitude, double timeOfArrival)
        {
            Owner = owner;
            _phase = phase;
            Amplitude = amplitude;
            TimeOfArrival = timeOfArrival;
        }

        /// <summary>
        /// The decoded phase moved by AdditionalShift.
        /// </summary>
        public double Phase => _phase.ShiftPhase(AdditionalShift);
        public double AdditionalShift { get; set; }
        public double Amplitude { get; }

        /// <summary>
        /// Arrival time in seconds.
        /// </summary>
        public double Time => TimeOfArrival / 1000;
        public double ActualAmplitude => Amplitude;
        public double ActualTimeOfArrival => TimeOfArrival;
        public double TimeOfArrival { get; }
        public FilterState FilterState { get; set; }
        public PdChannel<IComplexPulse> Owner { get; }
        IPdChannel<IComplexPulse> IComplexPulse.Owner => Owner;

        /// <summary>
        /// The datasets give no form timing of their own.
        /// </summary>
        public float TimeDelay => 0;
        public float Duration => 0;
        public List<ADCPoint> Points { get; set; } = new List<ADCPoint>();
    }
}
