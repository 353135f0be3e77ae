using System.Collections.Generic;

namespace JalvaRel.Data
{
    /// <summary>
    /// A pulse as the signal handlers decode it from a dataset: phase (degrees), amplitude in its channel's unit and
    /// arrival time (ms from the start of the measurement), with its form when the device kept one.
    /// </summary>
    public class ComplexPulse : IComplexPulse, IPulseSource
    {
        public ComplexPulse(PdChannel<IComplexPulse> owner, double phase, double amplitude, double timeOfArrival)
        {
            Owner = owner;
            Phase = phase;
            Amplitude = amplitude;
            TimeOfArrival = timeOfArrival;
        }

        public double Phase { get; }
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
        public List<ADCPoint> Points { get; set; } = new List<ADCPoint>();
    }
}
