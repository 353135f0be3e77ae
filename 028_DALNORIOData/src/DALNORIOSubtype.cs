/*
 * Device subtype code; UHF, valued 0, is its only member.
 */
namespace DALNORIO.Data
{
    public enum DALNORIOSubtype
    {
        UHF = 0,
    }
}
