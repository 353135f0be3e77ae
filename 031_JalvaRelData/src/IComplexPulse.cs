namespace JalvaRel.Data
{
    /// <summary>
    /// A discharge pulse of a channel. TimeOfArrival is in milliseconds.
    /// </summary>
    public interface IComplexPulse
    {
        IPdChannel<IComplexPulse> Owner { get; }
        double ActualAmplitude { get; }
        double TimeOfArrival { get; }
        FilterState FilterState { get; set; }
    }
}
