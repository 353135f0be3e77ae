// Stand-in for Modbus.IO.TcpClientAdapter of the NModbus4 fork: a TcpClient as stream resource. The client may be
// connected after the adapter is made; the stream is taken at each call.
using System;
using System.IO;
using System.Net.Sockets;

namespace Modbus.IO
{
    public class TcpClientAdapter : IStreamResource
    {
        private readonly TcpClient _tcpClient;

        public TcpClientAdapter(TcpClient tcpClient)
        {
            _tcpClient = tcpClient ?? throw new ArgumentNullException(nameof(tcpClient));
        }

        public int ReadTimeout
        {
            get => _tcpClient.ReceiveTimeout;
            set => _tcpClient.ReceiveTimeout = value;
        }

        public int WriteTimeout
        {
            get => _tcpClient.SendTimeout;
            set => _tcpClient.SendTimeout = value;
        }

        public void DiscardInBuffer()
        {
            var stream = _tcpClient.GetStream();
            var buffer = new byte[256];
            while (stream.DataAvailable)
            {
                stream.Read(buffer, 0, buffer.Length);
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            try
            {
                return _tcpClient.GetStream().Read(buffer, offset, count);
            }
            catch (IOException ex) when (IsTimeout(ex))
            {
                throw new TimeoutException($"No reply within {ReadTimeout} ms.", ex);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            try
            {
                _tcpClient.GetStream().Write(buffer, offset, count);
            }
            catch (IOException ex) when (IsTimeout(ex))
            {
                throw new TimeoutException($"The request could not be sent within {WriteTimeout} ms.", ex);
            }
        }

        private static bool IsTimeout(IOException ex)
        {
            return ex.InnerException is SocketException socket &&
                (socket.SocketErrorCode == SocketError.TimedOut || socket.SocketErrorCode == SocketError.WouldBlock);
        }

        public void Dispose()
        {
            _tcpClient.Close();
        }
    }
}
