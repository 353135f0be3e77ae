/*
 * Protocol code: Other, DiscrepancyXY or SSBT, numbered 0 to 2.
 */
namespace DALNORIO.Data
{
    public enum SProtocol
    {
        Other = 0,
        DiscrepancyXY = 1,
        SSBT = 2,
    }
}
