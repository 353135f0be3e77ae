/*
 * How a connection is made: over TCP or a serial line.
 */
namespace DALNORIO.Data
{
    public enum DALNORIOConnectionType
    {
        Tcp = 0,
        Serial = 1,
    }
}
