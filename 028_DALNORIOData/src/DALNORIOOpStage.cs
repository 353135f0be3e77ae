/*
 * Operation stage; None, valued 0, is its only member.
 */
namespace DALNORIO.Data
{
    public enum DALNORIOOpStage
    {
        None = 0,
    }
}
