/*
 * Two-valued quality flag where Good is 0 and Bad is 1.
 */
namespace JalvaRel.Server.DB
{
    public enum OpcQuality
    {
        Good,
        Bad
    }
}
