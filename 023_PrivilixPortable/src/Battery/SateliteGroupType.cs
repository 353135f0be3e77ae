/*
 * Two satellite group values, GPS then GLONASS, numbered 0 and 1.
 */
namespace Privilix.Portable.Battery
{
    public enum SateliteGroupType
    {
        GPS,
        GLONASS
    }
}
