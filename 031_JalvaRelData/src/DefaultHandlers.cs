using JalvaRel.Data.PDSingnalHandlers;

namespace JalvaRel.Data
{
    /// <summary>
    /// The signal handlers known to the process: this library's own (LibraryHandlers), and those each device library
    /// adds.
    /// </summary>
    public static class DefaultHandlers
    {
        public static DeviceSignalHandlerCollection Items { get; } = new DeviceSignalHandlerCollection();

        static DefaultHandlers()
        {
            foreach (var handler in LibraryHandlers.All)
                Items[handler.Type] = handler;
        }

        /// <summary>
        /// Adds or replaces the handler of its device type.
        /// </summary>
        public static void AddHandler(IDeviceSignalHandler<IComplexPulse> handler)
        {
            Items[handler.Type] = handler;
        }
    }
}
