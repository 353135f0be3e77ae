// Stand-in for the DALNORIO server (dataset gateway) that DALNORIOServerConnection talks to: a plain server on
// 127.0.0.1:<port> speaking the PDUnit stack frames.
//  - Query (TransportMessage XML): unknown Id -> Error frame "Unknown device <id>"; else the first dataset of that
//    device newer than the request Time (Id, Time, Data; zlib when larger than CompressAbove), or no Data when none.
//  - StreamRequest (payload: device id): confirms with a StreamRequest frame (Error for an unknown id); datasets added
//    later for that id are pushed to the client as Flow frames.
//  - Datasets are kept in memory: Add(id, time, data), or LoadFolder(<dir>/<id>/<yyyyMMddHHmmss>.bin).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JalvaRel.Data.CommonDataModel;
using netExtensionLib.Xml;
using PDUnit.Communication;

namespace DalnorioServer
{
    public class StandInServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly ConcurrentDictionary<string, SortedList<DateTime, byte[]>> _datasets =
            new ConcurrentDictionary<string, SortedList<DateTime, byte[]>>();
        private readonly ConcurrentDictionary<TcpClient, string> _streams = new ConcurrentDictionary<TcpClient, string>();
        private volatile bool _running;

        public StandInServer(int port = 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public int CompressAbove { get; set; } = 1024;
        public int QueryCount;

        public void Start()
        {
            _listener.Start();
            _running = true;
            new Thread(AcceptLoop) { IsBackground = true, Name = "DALNORIO stand-in server" }.Start();
        }

        public void Add(string id, DateTime time, byte[] data)
        {
            var list = _datasets.GetOrAdd(id, _ => new SortedList<DateTime, byte[]>());
            lock (list) list[time] = data;
            foreach (var s in _streams.Where(s => s.Value == id).ToList())
                Send(s.Key, Frame.Wrap(data, StackCommand.Flow));
        }

        public void LoadFolder(string folder)
        {
            foreach (var dir in Directory.GetDirectories(folder))
                foreach (var file in Directory.GetFiles(dir, "*.bin"))
                    Add(Path.GetFileName(dir),
                        DateTime.ParseExact(Path.GetFileNameWithoutExtension(file), "yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                        File.ReadAllBytes(file));
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
                catch
                {
                    if (!_running) return;
                }
            }
        }

        private void Serve(TcpClient client)
        {
            var processor = new FrameProcessor();
            var buffer = new byte[65536];
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        foreach (var frame in processor.Parse(buffer.Take(n).ToArray()))
                            Handle(client, frame);
                }
            }
            catch
            {
            }
            finally
            {
                _streams.TryRemove(client, out _);
            }
        }

        private void Handle(TcpClient client, Frame frame)
        {
            switch (frame.Command)
            {
                case StackCommand.Query:
                    Interlocked.Increment(ref QueryCount);
                    var request = Encoding.UTF8.GetString(frame.Payload).StringDeserializeAs<TransportMessage>();
                    if (request?.Id == null || !_datasets.TryGetValue(request.Id, out var list))
                    {
                        Send(client, Frame.Wrap(Encoding.UTF8.GetBytes($"Unknown device {request?.Id}"), StackCommand.Error));
                        return;
                    }
                    var answer = new TransportMessage { Id = request.Id, Time = request.Time, Option = request.Option };
                    lock (list)
                    {
                        var next = list.FirstOrDefault(i => i.Key > request.Time);
                        if (next.Value != null)
                        {
                            answer.Time = next.Key;
                            answer.Data = next.Value;
                        }
                    }
                    if (answer.Data != null && answer.Data.Length > CompressAbove)
                    {
                        answer.Data = Zlib(answer.Data);
                        answer.IsCompressed = true;
                    }
                    Send(client, Frame.Wrap(Encoding.UTF8.GetBytes(answer.StringSerializeAs()), StackCommand.Query));
                    break;
                case StackCommand.StreamRequest:
                    var id = Encoding.UTF8.GetString(frame.Payload);
                    if (!_datasets.ContainsKey(id))
                    {
                        Send(client, Frame.Wrap(Encoding.UTF8.GetBytes($"Unknown device {id}"), StackCommand.Error));
                        return;
                    }
                    _streams[client] = id;
                    Send(client, Frame.GetCommand(StackCommand.StreamRequest));
                    break;
                default:
                    Send(client, Frame.Wrap(Encoding.UTF8.GetBytes($"Unsupported command {frame.Command}"), StackCommand.Error));
                    break;
            }
        }

        private static void Send(TcpClient client, byte[] bytes)
        {
            try
            {
                var stream = client.GetStream();
                lock (stream) stream.Write(bytes, 0, bytes.Length);
            }
            catch
            {
            }
        }

        /// <summary>
        /// zlib stream: header 78 9C, deflate body, Adler-32 (big-endian).
        /// </summary>
        private static byte[] Zlib(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);
                using (var deflate = new DeflateStream(ms, CompressionLevel.Optimal, true))
                    deflate.Write(data, 0, data.Length);
                uint a = 1, b = 0;
                foreach (var d in data)
                {
                    a = (a + d) % 65521;
                    b = (b + a) % 65521;
                }
                var adler = (b << 16) | a;
                ms.Write(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
                return ms.ToArray();
            }
        }

        public void Dispose()
        {
            _running = false;
            _listener.Stop();
            foreach (var c in _streams.Keys) c.Close();
        }
    }
}
