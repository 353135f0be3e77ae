// Stand-in for DRUsbNet.USBAdapter: the stream resource of the maker's USB adapter (Modbus RTU to the instrument behind it).
// No USB here: the constructor opens the adapter named by the environment variable DRUSBNET_ADAPTER ("host:port" of a
// stand-in device on loopback that speaks RTU over TCP). With no adapter (variable unset, or nothing answers there) the
// adapter stays closed: IsOpen is false and reads/writes throw, as the callers expect of an unplugged adapter.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Modbus.IO;

namespace DRUsbNet
{
    public class USBAdapter : IStreamResource
    {
        public const string AdapterVariable = "DRUSBNET_ADAPTER";

        private TcpClient _client;
        private int _readTimeout = 1000;
        private int _writeTimeout = 1000;

        public USBAdapter()
        {
            if (!TryParseAdapter(out var host, out var port))
            {
                return;
            }
            var client = new TcpClient();
            try
            {
                if (!client.ConnectAsync(host, port).Wait(1000))
                {
                    client.Close();
                    return;
                }
                client.ReceiveTimeout = _readTimeout;
                client.SendTimeout = _writeTimeout;
                _client = client;
                Interlocked.Increment(ref Standard.UsbAdapterManager.OpenCount);
            }
            catch (Exception)
            {
                client.Close();
            }
        }

        public bool IsOpen => _client != null && _client.Connected;

        public int ReadTimeout
        {
            get => _readTimeout;
            set
            {
                _readTimeout = value;
                if (_client != null) _client.ReceiveTimeout = value;
            }
        }

        public int WriteTimeout
        {
            get => _writeTimeout;
            set
            {
                _writeTimeout = value;
                if (_client != null) _client.SendTimeout = value;
            }
        }

        internal static bool TryParseAdapter(out string host, out int port)
        {
            host = null;
            port = 0;
            var value = Environment.GetEnvironmentVariable(AdapterVariable);
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            var colon = value.LastIndexOf(':');
            if (colon <= 0 || !int.TryParse(value.Substring(colon + 1), out port))
            {
                return false;
            }
            host = value.Substring(0, colon);
            return true;
        }

        public void DiscardInBuffer()
        {
            var stream = Stream();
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
                return Stream().Read(buffer, offset, count);
            }
            catch (IOException ex) when (ex.InnerException is SocketException socket && socket.SocketErrorCode == SocketError.TimedOut)
            {
                throw new TimeoutException($"No reply from the USB adapter within {ReadTimeout} ms.", ex);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            Stream().Write(buffer, offset, count);
        }

        private NetworkStream Stream()
        {
            if (!IsOpen)
            {
                throw new IOException("USB adapter: Device is not connected!");
            }
            return _client.GetStream();
        }

        public void Close()
        {
            var client = Interlocked.Exchange(ref _client, null);
            if (client != null)
            {
                client.Close();
                Interlocked.Decrement(ref Standard.UsbAdapterManager.OpenCount);
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
