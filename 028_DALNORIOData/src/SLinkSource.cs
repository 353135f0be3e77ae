/*
 * Source of a link: External (0) or Base64 (1).
 */
namespace DALNORIO.Data
{
    public enum SLinkSource
    {
        External = 0,
        Base64 = 1,
    }
}
