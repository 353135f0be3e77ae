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
        GainWriteNeeded
    }
}
