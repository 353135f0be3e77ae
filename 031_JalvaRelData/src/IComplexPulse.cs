namespace JalvaRel.Data
{
    /// <summary>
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
    }
}
