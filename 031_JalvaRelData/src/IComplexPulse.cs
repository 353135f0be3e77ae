namespace JalvaRel.Data
{
    /// <summary>
    /// One PD pulse: its phase in degrees (0..360) within the mains period, its amplitude in the
    /// channel's unit and its filter state. The Actual values are those after corrections;
    /// ActualTimeOfArrival is in milliseconds from the start of the measurement. TimeOfArrival is
    /// the arrival time in milliseconds as used for location.
    /// </summary>
    public interface IComplexPulse
    {
        double Phase { get; }
        double ActualAmplitude { get; }
        double ActualTimeOfArrival { get; }
        double TimeOfArrival { get; }
        FilterState FilterState { get; set; }
        IPdChannel<IComplexPulse> Owner { get; }

        /// <summary>
        /// Degrees the pulse is shown shifted by (the user's shift less the dataset's own); Phase includes it.
        /// </summary>
        double AdditionalShift { get; set; }

        /// <summary>
        /// Start of the pulse in its stored form (tens of ns: the form viewer marks it at TimeDelay × 10 ns) and its
        /// length in ns.
        /// </summary>
        float TimeDelay { get; }
        float Duration { get; }
    }
}
