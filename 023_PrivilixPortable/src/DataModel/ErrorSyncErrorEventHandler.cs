/*
 * Event delegate that passes a sender and ErrorSyncErrorEventArgs to its handlers.
 */
using JalvaRel.IO;

namespace Privilix.Portable.DataModel
{
    public delegate void ErrorSyncErrorEventHandler(object sender, ErrorSyncErrorEventArgs e);
}
