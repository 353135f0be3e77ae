using System;
using System.Collections.Generic;
using System.Linq;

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
        /// The pulse in its form: from the first to the last sample at StartThreshold of the form's peak level or more
        /// (levels in volts, a UHF form's dBm converted), the samples the device's WaveformSamplingPeriod ns apart (10
        /// without a device). TimeDelay is its start in tens of ns, Duration its length in ns, as the form viewer marks
        /// them on its ns axis (TimeDelay × 10 and TimeDelay × 10 + Duration); both 0 without a form.
        /// </summary>
        public float TimeDelay => (float)(Extent().Start / 10);
        public float Duration => (float)Extent().Length;
        public List<ADCPoint> Points { get; set; } = new List<ADCPoint>();

        /// <summary>
        /// Share of the peak level where a pulse starts in its form (TR60Model's start of the time of arrival).
        /// </summary>
        private const double StartThreshold = 0.3;

        private (double Start, double Length) Extent()
        {
            if (Points == null || Points.Count == 0)
                return (0, 0);
            var dt = Owner?.Owner?.WaveformSamplingPeriod ?? 10;
            var levels = Points.Select(p => Owner?.IsHF == false ? Math.Pow(10, p.Y / 20) : Math.Abs(p.Y)).ToList();
            var threshold = levels.Max() * StartThreshold;
            var first = levels.FindIndex(l => l >= threshold);
            return (first * dt, (levels.FindLastIndex(l => l >= threshold) - first + 1) * dt);
        }
    }
}
