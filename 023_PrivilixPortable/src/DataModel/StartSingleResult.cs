/*
 * Start outcomes that match StartSingleMode's two values, plus a third value, Faulted.
 */
namespace Privilix.Portable.DataModel
{
    public enum StartSingleResult
    {
        Single,

        SingleNoMemory,

        Faulted
    }
}
