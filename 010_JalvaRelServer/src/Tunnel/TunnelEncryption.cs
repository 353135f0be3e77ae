/*
 * Encryption choice stored in a byte, where None is 0 and AES is 1.
 */
namespace JalvaRel.Server.Tunnel
{
    public enum TunnelEncryption : byte
    {
        None,
        AES
    }
}
