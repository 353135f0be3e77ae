using JalvaRel.Data.PDSingnalHandlers;

namespace JalvaRel.Data
{
    /// <summary>
    /// The dataset header readers known to the process: those of this library's handlers that read their family's header.
    /// </summary>
    public static class SignalHandlers
    {
        public static SignalHeaderHandlerCollection Items { get; } = new SignalHeaderHandlerCollection();

        static SignalHandlers()
        {
            foreach (var handler in LibraryHandlers.All)
            {
                if (handler.ReadsHeader)
                    Items[handler.Type] = handler;
            }
        }
    }
}
