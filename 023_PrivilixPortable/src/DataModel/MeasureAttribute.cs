/*
 * Byte-backed measure attribute values: None is 0, Runtime is 1, BaseRfm is 2.
 */
namespace Privilix.Portable.DataModel
{
    public enum MeasureAttribute : byte
    {
        None = 0,

        /// <summary>
        /// Runtime.
        /// </summary>
        Runtime = 1,

        BaseRfm = 2
    }
}
