/*
 * Two start modes for a single measurement: Single and SingleNoMemory.
 */
namespace Privilix.Portable.DataModel
{
    public enum StartSingleMode
    {
        Single,

        SingleNoMemory
    }
}
