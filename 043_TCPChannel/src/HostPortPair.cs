/*
 * Immutable host and port of a TCP endpoint. ToString gives "host:port", which is used in messages
 * and thread names.
 */
namespace TCPChannel
{
    public class HostPortPair
    {
        public HostPortPair(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public int Port { get; }

        public override string ToString() => $"{Host}:{Port}";
    }
}
