// Stand-in for IEC61850.Client.IedConnection of the libiec61850 C# wrapper. Instead of MMS it sends one text line per
// request to a stand-in IED (IedStandInServer) and reads its answer:
//   "SPEC <fc> <path>" -> lines "<relative path> <MmsType>" ("." for the path itself), then "END";
//   "READ <fc> <path>" -> "<MmsType> <value>" (UTC_TIME as Unix milliseconds, quality as "QUALITY <Validity>");
//   a failure -> "ERR <text>". Only loopback addresses are reached.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IEC61850.Common;

namespace IEC61850.Client
{
    public class IedConnection : IDisposable
    {
        private TcpClient _client;
        private StreamReader _reader;
        private StreamWriter _writer;
        private StateChangedHandler _stateChanged;

        public int ConnectTimeout { get; set; } = 10000;

        public void InstallStateChangedHandler(StateChangedHandler handler)
        {
            _stateChanged = handler;
        }

        public void Connect(string hostname, int tcpPort)
        {
            if (!IPAddress.TryParse(hostname, out var address))
            {
                // Only the name localhost is turned into an address, so any other host name fails
                // like a non-loopback address, whereas the library resolves host names and
                // connects to remote IEDs.
                address = hostname == "localhost" ? IPAddress.Loopback : null;
            }
            if (address == null || !IPAddress.IsLoopback(address))
            {
                throw new IedConnectionException($"Connect to {hostname}:{tcpPort} failed: the stand-in reaches only loopback");
            }
            try
            {
                _client = new TcpClient();
                if (!_client.ConnectAsync(address, tcpPort).Wait(ConnectTimeout))
                {
                    throw new IedConnectionException("Connect timed out");
                }
                _client.ReceiveTimeout = ConnectTimeout;
                var stream = _client.GetStream();
                _reader = new StreamReader(stream, Encoding.UTF8);
                _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            }
            catch (Exception exc) when (!(exc is IedConnectionException))
            {
                Close();
                throw new IedConnectionException("Connect failed: " + exc.GetBaseException().Message);
            }
            _stateChanged?.Invoke(this, IedConnectionState.IEDCONNECTION_STATE_CONNECTED);
        }

        public MmsConnection GetMmsConnection()
        {
            return new MmsConnection(this);
        }

        public MmsVariableSpecification GetVariableSpecification(string objectReference, FunctionalConstraint fc)
        {
            var root = new MmsVariableSpecification(objectReference.Substring(objectReference.LastIndexOfAny(new[] { '.', '/' }) + 1), MmsType.STRUCTURE);
            var line = Request($"SPEC {fc} {objectReference}");
            var leaves = 0;
            for (; line != "END"; line = ReadLine(), leaves++)
            {
                var parts = line.Split(' ');
                var type = (MmsType)Enum.Parse(typeof(MmsType), parts[1]);
                if (parts[0] == ".")
                {
                    return new MmsVariableSpecification(root.GetName(), type);
                }
                root.AddLeaf(parts[0].Split('.'), 0, type);
            }
            if (leaves == 0)
            {
                throw new IedConnectionException($"No variable {objectReference} ({fc})");
            }
            return root;
        }

        public MmsValue ReadValue(string objectReference, FunctionalConstraint fc)
        {
            var parts = Request($"READ {fc} {objectReference}").Split(new[] { ' ' }, 2);
            return new MmsValue((MmsType)Enum.Parse(typeof(MmsType), parts[0]), parts[1]);
        }

        public Quality ReadQualityValue(string objectReference, FunctionalConstraint fc)
        {
            var parts = Request($"READ {fc} {objectReference}").Split(new[] { ' ' }, 2);
            // Only the validity is carried over: the detail flags, source, test and
            // operator-blocked bits that the library's Quality reads from the quality bit string
            // have no counterpart here.
            return new Quality((Validity)Enum.Parse(typeof(Validity), parts[1]));
        }

        private string Request(string text)
        {
            if (_writer == null)
            {
                throw new IedConnectionException("Not connected");
            }
            try
            {
                _writer.WriteLine(text);
            }
            catch (IOException exc)
            {
                Close();
                throw new IedConnectionException(exc.Message);
            }
            var line = ReadLine();
            if (line.StartsWith("ERR"))
            {
                throw new IedConnectionException(line.Substring(3).Trim());
            }
            return line;
        }

        private string ReadLine()
        {
            string line;
            try
            {
                line = _reader.ReadLine();
            }
            catch (IOException exc)
            {
                Close();
                throw new IedConnectionException(exc.Message);
            }
            if (line == null)
            {
                Close();
                throw new IedConnectionException("Connection closed by the IED");
            }
            return line;
        }

        private void Close()
        {
            var wasOpen = _client != null;
            _client?.Close();
            _client = null;
            _reader = null;
            _writer = null;
            if (wasOpen)
            {
                _stateChanged?.Invoke(this, IedConnectionState.IEDCONNECTION_STATE_CLOSED);
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
