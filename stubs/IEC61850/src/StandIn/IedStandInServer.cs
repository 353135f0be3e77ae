// Stand-in IED for the IEC61850 client stand-in: answers SPEC/READ lines (see IedConnection) from the values set
// with Set, on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using IEC61850.Common;

namespace IEC61850.StandIn
{
    public class IedStandInServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly ConcurrentDictionary<string, Tuple<MmsType, string>> _values = new ConcurrentDictionary<string, Tuple<MmsType, string>>();

        /// <summary>Port 0 takes a free port (see Port).</summary>
        public IedStandInServer(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public int Port { get; }

        /// <summary>Sets a leaf, e.g. Set(FunctionalConstraint.MX, "LD0/MMXU1.TotW.mag.f", MmsType.FLOAT, "12.5").</summary>
        public void Set(FunctionalConstraint fc, string path, MmsType type, string value)
        {
            _values[fc + " " + path] = Tuple.Create(type, value);
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" })
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        writer.Write(Answer(line));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private string Answer(string line)
        {
            var parts = line.Split(new[] { ' ' }, 3);
            if (parts.Length < 3)
            {
                return "ERR bad request\n";
            }
            var key = parts[1] + " " + parts[2];
            if (parts[0] == "READ")
            {
                // Only paths set with Set match, so reading a data object or other structure gets
                // this error, whereas an IED answers such a read with the whole structure's value.
                return _values.TryGetValue(key, out var value) ? $"{value.Item1} {value.Item2}\n" : "ERR no such variable\n";
            }
            if (parts[0] == "SPEC")
            {
                if (_values.TryGetValue(key, out var leaf))
                {
                    return $". {leaf.Item1}\nEND\n";
                }
                var text = new StringBuilder();
                foreach (var entry in _values.Where(v => v.Key.StartsWith(key + ".")).OrderBy(v => v.Key))
                {
                    text.Append(entry.Key.Substring(key.Length + 1)).Append(' ').Append(entry.Value.Item1).Append('\n');
                }
                return text.Append("END\n").ToString();
            }
            return "ERR unknown request\n";
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
