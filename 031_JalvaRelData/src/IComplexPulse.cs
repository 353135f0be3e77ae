namespace JalvaRel.Data
{
    /// <summary>
<<<<<<< HEAD
    /// A discharge pulse of a channel. TimeOfArrival is in milliseconds; Phase in degrees of the
    /// mains period (0..360).
    /// </summary>
    public interface IComplexPulse
    {
        IPdChannel<IComplexPulse> Owner { get; }
        double ActualAmplitude { get; }
        double TimeOfArrival { get; }
        /// <summary>
        /// Time of arrival after corrections (ms from the start of the measurement).
        /// </summary>
        double ActualTimeOfArrival { get; }
        double Phase { get; }
        FilterState FilterState { get; set; }
=======
    /// One PD pulse: its phase in degrees (0..360) within the mains period, its amplitude in the
    /// channel's unit, its time in seconds and its filter state.
    /// </summary>
    public interface IComplexPulse
    {
        double Phase { get; }
        double Amplitude { get; }
        double Time { get; }
        FilterState FilterState { get; set; }
        PdChannel<IComplexPulse> Owner { get; }
>>>>>>> main
    }
}
