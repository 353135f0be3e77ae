/*
 * Handler called when a port's Active state changes; sender is that port.
 */
namespace TCPChannel
{
    public delegate void ChangeActive(IPort sender);
}
