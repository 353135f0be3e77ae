/*
 * Defines message owner codes, query settings and the message-added event delegate.
 */
namespace JalvaRel.CommonObjects
{
    public static class MessageOwner
    {
        public const int DEVICE = 1;
        public const int SIGNAL = 2;
        public const int OBJECT = 3;
        public const int LOG = 4;
    }

    /// <summary>
    /// Active (0x100) and WithStates (0x200) lie above the sequential values 0 to 11, and
    /// ActiveMessages is an alias of Active.
    /// </summary>
    public enum MessageQuerySettings { IgnoreConfirmed, WithConfirmed, NonFinalized, IgnoreConfirmedByDevice, WithConfirmedByDevice, NonConfirmedByDevice, FautedByDevice, ObjectAll, ObjectNew, LogAll, NonFinalizedByObject, ByStateId, Active = 0x100, ActiveMessages = Active, WithStates = 0x200, }
    public delegate void MessageAddedEventHandler(object sender, MessageAddedEventArgs e);
}
