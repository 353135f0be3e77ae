/*
 * Relay state where Undefined is -1, False is 0 and True is 1.
 */
namespace JalvaRel.Server.Relay
{
    public enum RelayState
    {
        Undefined=-1,
        False=0,
        True
    }
}
