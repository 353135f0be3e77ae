
/*
 * Single-method contract for anything that returns a SystemInformation value.
 */
namespace JalvaRel.Server
{
    public interface ISystemInformation
    {
        SystemInformation GetSystemInformation();
    }
}
