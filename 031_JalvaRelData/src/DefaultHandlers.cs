namespace JalvaRel.Data
{
    /// <summary>
    /// The signal handlers known to the process (each device library adds its own).
    /// </summary>
    public static class DefaultHandlers
    {
        public static DeviceSignalHandlerCollection Items { get; } = new DeviceSignalHandlerCollection();

        /// <summary>
        /// Adds or replaces the handler of its device type.
        /// </summary>
        public static void AddHandler(IDeviceSignalHandler<IComplexPulse> handler)
        {
            Items[handler.Type] = handler;
        }
    }
}
