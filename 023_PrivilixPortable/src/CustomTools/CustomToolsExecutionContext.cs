/*
 * Holds the calling window, which tools use as dialog owner and message caption.
 */
using System.Windows;

namespace Privilix.Portable.CustomTools
{
    public class CustomToolsExecutionContext
    {
        public CustomToolsExecutionContext(Window caller)
        {
            Caller = caller;
        }

        public Window Caller { get; private set; }
    }
}
