namespace JalvaRel.Data
{
    /// <summary>
    /// One PD pulse: its phase in degrees (0..360) within the mains period, its amplitude in the
    /// channel's unit, its time in seconds and its filter state. ActualAmplitude is the amplitude
    /// as measured and TimeOfArrival the arrival time in milliseconds.
    /// </summary>
    public interface IComplexPulse
    {
        double Phase { get; }
        double Amplitude { get; }
        double Time { get; }
        double ActualAmplitude { get; }
        double TimeOfArrival { get; }
        FilterState FilterState { get; set; }
        PdChannel<IComplexPulse> Owner { get; }
    }
}
