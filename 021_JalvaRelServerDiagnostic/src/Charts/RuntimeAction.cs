namespace JalvaRel.Server.Diagnostic.Charts
{
    public enum RuntimeAction
    {
        /// <summary>
        /// Delivered through ActionNeededEventHandler; Start is zero and the default.
        /// </summary>
        Start,
        Stop,
        Pause,
        GainReadNeeded,
        GainWriteNeeded,

        // The names 023's online window gives the same actions.
        Reading = Start,
        NoReading = Stop,
        Play = Pause,
        GainRequested = GainReadNeeded,
        GainChanged = GainWriteNeeded
    }
}
