/*
 * Open makes a new TcpClient under the lock and waits for the connect. On success it stores client
 * and stream and starts a background thread that raises ReadData with a copy of each chunk read.
 * Close disposes stream and client under the same lock. A reader that ends, by end of stream or by
 * exception, reports and closes only while its stream is still the current one, so a reader left
 * from an earlier connection stays silent. WriteData locks the stream, so writes from several
 * threads don't interleave.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace TCPChannel.IO
{
    /// <summary>
    /// TCP client port. Setting Active connects (waiting up to ConnectTimeout) and starts the read
    /// thread; clearing it closes the socket. A failed connect raises Error and throws.
    /// </summary>
    public class ClientSocket : IPort, IDisposable
    {
        private readonly object _lock = new object();
        private TcpClient _client;
        private NetworkStream _stream;
        private Thread _reader;

        public HostPortPair IP { get; set; }
        public int ConnectTimeout { get; set; } = 5000;
        public int ReadBufferSize { get; set; } = 65536;
        public object PortObj { get; set; }
        public object Tag { get; set; }

        public event ChangeActive ChangeActive;
        public event Error Error;
        public event ReadData ReadData;

        public bool Active
        {
            // Connected reflects the most recent socket operation, so it can read true for a link
            // the far side has dropped until a read or write notices.
            get { lock (_lock) return _client != null && _client.Connected; }
            set
            {
                if (value) Open();
                else Close();
            }
        }

        private void Open()
        {
            lock (_lock)
            {
                // If already connected, setting Active to true again does nothing and raises no
                // event.
                if (_client != null && _client.Connected) return;
                var client = new TcpClient { NoDelay = true };
                try
                {
                    var task = client.ConnectAsync(IP.Host, IP.Port);
                    // A connect that has not finished within ConnectTimeout ms (5000 by default),
                    // or has finished unconnected, becomes a TimeoutException; a failed connect
                    // reaches the catch through Wait.
                    if (!task.Wait(ConnectTimeout) || !client.Connected)
                        throw new TimeoutException($"No connection to {IP}");
                }
                catch (Exception e)
                {
                    client.Close();
                    Error?.Invoke(this, e);
                    throw;
                }
                _client = client;
                _stream = client.GetStream();
                PortObj = client;
                _reader = new Thread(ReadLoop) { IsBackground = true, Name = "ClientSocket " + IP };
                _reader.Start(_stream);
            }
            // ChangeActive is raised only after the lock is released.
            ChangeActive?.Invoke(this);
        }

        private void Close()
        {
            bool wasActive;
            lock (_lock)
            {
                // Closing a port that is already closed raises no ChangeActive.
                wasActive = _client != null;
                _stream?.Dispose();
                _client?.Close();
                _stream = null;
                _client = null;
            }
            if (wasActive) ChangeActive?.Invoke(this);
        }

        private void ReadLoop(object state)
        {
            var stream = (NetworkStream)state;
            var buffer = new byte[ReadBufferSize];
            try
            {
                while (true)
                {
                    var n = stream.Read(buffer, 0, buffer.Length);
                    // Read returns 0 when the far side closes the connection, which ends the loop.
                    if (n <= 0) break;
                    // Each chunk is copied, so handlers can keep it while the buffer is reused for
                    // the next read.
                    var data = new byte[n];
                    Buffer.BlockCopy(buffer, 0, data, 0, n);
                    ReadData?.Invoke(this, data);
                }
            }
            catch (Exception e)
            {
                if (ReferenceEquals(stream, _stream)) Error?.Invoke(this, e);
            }
            // The far side closed the link or it broke: the port goes inactive.
            if (ReferenceEquals(stream, _stream)) Close();
        }

        public void WriteData(byte[] buffer)
        {
            NetworkStream stream;
            lock (_lock) stream = _stream;
            if (stream == null) throw new InvalidOperationException("Port is not active");
            lock (stream) stream.Write(buffer, 0, buffer.Length);
        }

        public void Dispose()
        {
            Close();
        }
    }
}
