/*
 * One keyed double value, the entry type of DoubleCollection.
 */
namespace Privilix.Portable.DataModel
{
    public sealed class DoubleItem
    {
        public long Key { get; set; }
        public double Value { get; set; }
    }
}
