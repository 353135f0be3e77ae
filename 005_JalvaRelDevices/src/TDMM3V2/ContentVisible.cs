/*
 * Two-valued enum with explicit values: All is 0 and User is 1.
 */
namespace JalvaRel.Devices.TDMM3V2
{
    public enum ContentVisible
    {
        All = 0,
        User = 1
    }
}
