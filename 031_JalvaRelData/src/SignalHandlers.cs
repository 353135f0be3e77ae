namespace JalvaRel.Data
{
    /// <summary>
    /// The dataset header readers known to the process.
    /// </summary>
    public static class SignalHandlers
    {
        public static SignalHeaderHandlerCollection Items { get; } = new SignalHeaderHandlerCollection();
    }
}
