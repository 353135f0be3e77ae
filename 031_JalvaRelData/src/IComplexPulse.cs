namespace JalvaRel.Data
{
    /// <summary>
    /// One PD pulse: its phase in degrees (0..360) within the mains period, its amplitude in the
    /// channel's unit, its time in seconds and its filter state. The Actual values are those
    /// after corrections; ActualTimeOfArrival is in milliseconds from the start of the measurement.
    /// TimeOfArrival is the arrival time in milliseconds as used for location.
    /// </summary>
    public interface IComplexPulse
    {
        double Phase { get; }
        double Amplitude { get; }
        double Time { get; }
        double ActualAmplitude { get; }
        double ActualTimeOfArrival { get; }
        double TimeOfArrival { get; }
        FilterState FilterState { get; set; }
        PdChannel<IComplexPulse> Owner { get; }
    }
}
