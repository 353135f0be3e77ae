namespace JalvaRel.Data
{
    /// <summary>
    /// A signal handler that reads the channels' PD setup from a dataset's header and setup blocks.
    /// </summary>
    public interface IPdSetupInfoResolver<T> where T : IComplexPulse
    {
        PdSetupInfo GetPdSetupInfo(byte[] header, byte[] setup);
    }
}
