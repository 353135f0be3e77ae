/*
 * Comparison kinds where Equals is 0 and NotEquals is 1.
 */
namespace JalvaRel.Server.Tunnel
{
    public enum TunnelCondition
    {
        Equals,
        NotEquals,
    }
}
