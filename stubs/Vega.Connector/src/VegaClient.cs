// Stand-in for Vega.Connector.VegaClient: client of the Vega LoRaWAN server API, one JSON message per WebSocket text
// frame ("auth_req" -> "auth_resp", "get_data_req" -> "get_data_resp"). Only loopback servers are reached.
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vega.Connector.Json;

namespace Vega.Connector
{
    public class VegaClient : IDisposable
    {
        private readonly Uri _uri;
        private readonly ClientWebSocket _socket = new ClientWebSocket();

        public VegaClient(string url)
        {
            _uri = new Uri(url);
        }

        public bool IsAuthorized { get; private set; }

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

        public async Task ConnectAsync()
        {
            var host = _uri.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(_uri.Host);
            if (!IPAddress.IsLoopback(host))
            {
                throw new WebSocketException($"{_uri}: the stand-in reaches only loopback");
            }
            using (var cancel = new CancellationTokenSource(Timeout))
            {
                await _socket.ConnectAsync(_uri, cancel.Token);
            }
        }

        public async Task AuthAsync(string login, string password)
        {
            var response = await RequestAsync(new JObject { ["cmd"] = "auth_req", ["login"] = login, ["password"] = password }, "auth_resp");
            IsAuthorized = response.Value<bool?>("status") == true;
        }

        /// <summary>The uplinks of a device between two times; null when the server refuses.</summary>
        public async Task<GetDataResponse> GetArchiveDataAsync(string devEui, DateTime from, DateTime to)
        {
            var request = new JObject
            {
                ["cmd"] = "get_data_req",
                ["devEui"] = devEui,
                ["select"] = new JObject
                {
                    ["date_from"] = new DateTimeOffset(from).ToUnixTimeMilliseconds(),
                    ["date_to"] = new DateTimeOffset(to).ToUnixTimeMilliseconds()
                }
            };
            var response = (await RequestAsync(request, "get_data_resp")).ToObject<GetDataResponse>();
            return response.Status ? response : null;
        }

        private async Task<JObject> RequestAsync(JObject request, string answer)
        {
            using (var cancel = new CancellationTokenSource(Timeout))
            {
                var bytes = Encoding.UTF8.GetBytes(request.ToString(Formatting.None));
                await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancel.Token);
                while (true)
                {
                    var message = JObject.Parse(await ReceiveAsync(cancel.Token));
                    if (message.Value<string>("cmd") == answer)
                    {
                        return message;
                    }
                }
            }
        }

        private async Task<string> ReceiveAsync(CancellationToken cancel)
        {
            var buffer = new byte[8192];
            using (var text = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        throw new WebSocketException("Closed by the server");
                    }
                    text.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                return Encoding.UTF8.GetString(text.ToArray());
            }
        }

        public void Close()
        {
            if (_socket.State == WebSocketState.Open)
            {
                try
                {
                    _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait(1000);
                }
                catch (AggregateException)
                {
                }
            }
        }

        public void Dispose()
        {
            Close();
            _socket.Dispose();
        }
    }
}
