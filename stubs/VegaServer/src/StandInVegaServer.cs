// Stand-in for the Vega LoRaWAN server (IoT Vega Server): a plain server on 127.0.0.1:<port> speaking WebSocket (RFC 6455,
// text frames, one JSON message each). It answers what the Vega.Connector client asks:
//   auth_req {login, password}        -> auth_resp {status} (true only for the login and password it was given);
//   get_data_req {devEui, select {date_from, date_to}} -> get_data_resp {status, devEui, appEui, data_list [{ts, port,
//   rssi, data (hex)}]}: the uplinks stored for that device between the two times (Unix ms), oldest first; status false
//   with err_string before a successful auth or for an unknown device.
// Other commands get {cmd, status false, err_string}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VegaServer
{
    public class StandInVegaServer : IDisposable
    {
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly TcpListener _listener;
        private readonly string _login;
        private readonly string _password;
        private readonly Dictionary<string, string> _appEuis = new Dictionary<string, string>();
        private readonly List<Uplink> _uplinks = new List<Uplink>();

        /// <summary>Port 0 takes a free port (see Port).</summary>
        public StandInVegaServer(int port, string login, string password)
        {
            _login = login;
            _password = password;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptLoop);
        }

        public int Port { get; }

        /// <summary>Stores an uplink of a device (payload as bytes) received at the given time.</summary>
        public void AddUplink(string devEui, string appEui, DateTime time, int port, int rssi, byte[] payload)
        {
            lock (_uplinks)
            {
                _appEuis[devEui] = appEui;
                _uplinks.Add(new Uplink
                {
                    DevEui = devEui,
                    Ts = new DateTimeOffset(time).ToUnixTimeMilliseconds(),
                    Port = port,
                    Rssi = rssi,
                    Data = string.Concat(payload.Select(b => b.ToString("x2")))
                });
            }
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
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    if (!Handshake(stream))
                    {
                        return;
                    }
                    var authorized = false;
                    string text;
                    while ((text = ReadMessage(stream)) != null)
                    {
                        var answer = Answer(JObject.Parse(text), ref authorized);
                        WriteFrame(stream, 0x1, Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)));
                    }
                }
                catch (IOException)
                {
                }
                catch (JsonException)
                {
                }
            }
        }

        private JObject Answer(JObject request, ref bool authorized)
        {
            var cmd = request.Value<string>("cmd");
            switch (cmd)
            {
                case "auth_req":
                    authorized = request.Value<string>("login") == _login && request.Value<string>("password") == _password;
                    return authorized
                        ? new JObject { ["cmd"] = "auth_resp", ["status"] = true }
                        : new JObject { ["cmd"] = "auth_resp", ["status"] = false, ["err_string"] = "wrong login or password" };
                case "get_data_req":
                    var devEui = request.Value<string>("devEui");
                    if (!authorized)
                    {
                        return Refusal("get_data_resp", "unauthorized");
                    }
                    var select = request["select"] as JObject;
                    var from = select?.Value<long?>("date_from") ?? long.MinValue;
                    var to = select?.Value<long?>("date_to") ?? long.MaxValue;
                    lock (_uplinks)
                    {
                        if (devEui == null || !_appEuis.TryGetValue(devEui, out var appEui))
                        {
                            return Refusal("get_data_resp", "unknown device");
                        }
                        var list = new JArray(_uplinks
                            .Where(u => u.DevEui == devEui && u.Ts >= from && u.Ts <= to)
                            .OrderBy(u => u.Ts)
                            .Select(u => new JObject { ["ts"] = u.Ts, ["port"] = u.Port, ["rssi"] = u.Rssi, ["data"] = u.Data }));
                        return new JObject
                        {
                            ["cmd"] = "get_data_resp",
                            ["status"] = true,
                            ["devEui"] = devEui,
                            ["appEui"] = appEui,
                            ["totalNum"] = list.Count,
                            ["data_list"] = list
                        };
                    }
                default:
                    return Refusal(cmd, "unknown command");
            }
        }

        private static JObject Refusal(string cmd, string error)
        {
            return new JObject { ["cmd"] = cmd, ["status"] = false, ["err_string"] = error };
        }

        /// <summary>Reads the HTTP upgrade request and answers 101 with the accept key.</summary>
        private static bool Handshake(NetworkStream stream)
        {
            string key = null;
            string line;
            // Only the Sec-WebSocket-Key header is looked at: the request line and the Upgrade,
            // Connection and Sec-WebSocket-Version headers go unchecked, whereas RFC 6455 has a
            // server reject a request that lacks them or names a version it does not speak.
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                var colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                {
                    key = line.Substring(colon + 1).Trim();
                }
            }
            if (key == null)
            {
                var refusal = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n");
                stream.Write(refusal, 0, refusal.Length);
                return false;
            }
            string accept;
            using (var sha1 = SHA1.Create())
            {
                accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + WebSocketGuid)));
            }
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                "Sec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(reply, 0, reply.Length);
            return true;
        }

        private static string ReadLine(NetworkStream stream)
        {
            var line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) != -1 && b != '\n')
            {
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return b == -1 && line.Length == 0 ? null : line.ToString();
        }

        /// <summary>The next text message (continuations joined); null when the client closes.</summary>
        private static string ReadMessage(NetworkStream stream)
        {
            var message = new MemoryStream();
            while (true)
            {
                var head = new byte[2];
                if (!ReadExactly(stream, head))
                {
                    return null;
                }
                var opcode = head[0] & 0x0F;
                var final = (head[0] & 0x80) != 0;
                long length = head[1] & 0x7F;
                if (length >= 126)
                {
                    var extended = new byte[length == 126 ? 2 : 8];
                    ReadExactly(stream, extended);
                    length = extended.Aggregate(0L, (value, b) => (value << 8) | b);
                }
                var mask = new byte[4];
                // RFC 6455 has a server close the connection when a client frame is not masked;
                // here such a frame is accepted and its payload is read as sent.
                if ((head[1] & 0x80) != 0)
                {
                    ReadExactly(stream, mask);
                }
                var payload = new byte[length];
                ReadExactly(stream, payload);
                for (int i = 0; i < payload.Length; i++)
                {
                    payload[i] ^= mask[i % 4];
                }
                // Binary and continuation frames are not told apart from text here: every data
                // frame is added to the message and decoded as UTF-8 once a final frame arrives.
                switch (opcode)
                {
                    case 0x8:
                        WriteFrame(stream, 0x8, payload.Take(2).ToArray());
                        return null;
                    case 0x9:
                        WriteFrame(stream, 0xA, payload);
                        continue;
                    case 0xA:
                        continue;
                }
                message.Write(payload, 0, payload.Length);
                if (final)
                {
                    return Encoding.UTF8.GetString(message.ToArray());
                }
            }
        }

        private static bool ReadExactly(NetworkStream stream, byte[] buffer)
        {
            var offset = 0;
            while (offset < buffer.Length)
            {
                var read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                {
                    if (offset == 0)
                    {
                        return false;
                    }
                    throw new IOException("The connection closed inside a frame.");
                }
                offset += read;
            }
            return true;
        }

        /// <summary>One unmasked frame (a server does not mask).</summary>
        private static void WriteFrame(NetworkStream stream, int opcode, byte[] payload)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | opcode));
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else if (payload.Length <= ushort.MaxValue)
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(127);
                for (int shift = 56; shift >= 0; shift -= 8)
                {
                    frame.WriteByte((byte)((long)payload.Length >> shift));
                }
            }
            frame.Write(payload, 0, payload.Length);
            stream.Write(frame.ToArray(), 0, (int)frame.Length);
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        private class Uplink
        {
            public string DevEui;
            public long Ts;
            public int Port;
            public int Rssi;
            public string Data;
        }
    }
}
