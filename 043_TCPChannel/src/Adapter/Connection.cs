using TCPChannel.IO;

namespace TCPChannel.Adapter
{
    /// <summary>
    /// TCP link to a channel server.
    /// </summary>
    public class Connection : ClientSocket
    {
        public Connection(string host, int port)
        {
            IP = new HostPortPair(host, port);
        }
    }
}
