/*
 * Handler receiving one chunk of bytes read from a port.
 */
namespace TCPChannel
{
    public delegate void ReadData(IPort sender, byte[] buffer);
}
