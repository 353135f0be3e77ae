using System;

namespace TCPChannel.Adapter
{
    /// <summary>
    /// One virtual channel of a channel server: Start connects the link and names the channel
    /// (8 bytes, ulong little-endian); after that the link carries the channel's bytes both ways.
    /// </summary>
    public class VirtualServerAdapter : IDisposable
    {
        public VirtualServerAdapter(Connection link, ulong channel)
        {
            Link = link;
            Channel = channel;
            Link.ReadData += Link_ReadData;
        }

        public Connection Link { get; }
        public ulong Channel { get; }

        public event EventHandler<DataEventArgs> NewData;

        public void Start()
        {
            Link.Active = true;
            Link.WriteData(BitConverter.GetBytes(Channel));
        }

        public void Stop()
        {
            Link.Active = false;
        }

        public void WtiteData(byte[] data)
        {
            Link.WriteData(data);
        }

        private void Link_ReadData(IPort sender, byte[] buffer)
        {
            NewData?.Invoke(this, new DataEventArgs(buffer));
        }

        public void Dispose()
        {
            Link.ReadData -= Link_ReadData;
            Link.Dispose();
        }
    }
}
