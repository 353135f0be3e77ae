namespace JalvaRel.Data
{
    /// <summary>
    /// A signal value together with the register address it was read from.
    /// </summary>
    public interface ISignalValueAddress : ISignalValue
    {
        uint Address { get; }
    }
}
