/*
 * Event arguments carrying the bytes of one read from a virtual channel's link.
 */
using System;

namespace TCPChannel.Adapter
{
    public class DataEventArgs : EventArgs
    {
        public DataEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}
