// Stands in for MQTTnet 3.x MQTTnet.Server.MqttServer: a small MQTT 3.1.1 broker on one TCP endpoint
// (clean sessions, + and # wildcards, QoS 0/1/2 both ways; no retained messages, no authentication,
// no keep-alive timeout on the broker side).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MQTTnet.Server
{
    public class MqttServer : IMqttServer
    {
        private readonly ConcurrentDictionary<MqttClientSession, bool> _sessions = new ConcurrentDictionary<MqttClientSession, bool>();
        private Action<MqttApplicationMessageReceivedEventArgs> _messageHandler;
        private TcpListener _listener;

        public Task StartAsync(MqttServerOptions options)
        {
            if (_listener != null)
                throw new InvalidOperationException("The MQTT server is already started.");
            // Only this one address is bound; MQTTnet's default endpoint also opens an IPv6
            // listener where the platform supports IPv6.
            var listener = new TcpListener(options.DefaultEndpointBoundIPAddress, options.DefaultEndpointPort);
            listener.Start();
            _listener = listener;
            _ = Task.Run(() => AcceptAsync(listener));
            return Task.CompletedTask;
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var session = new MqttClientSession(this, await listener.AcceptTcpClientAsync());
                    _ = Task.Run(() => session.RunAsync());
                }
            }
            catch
            {
                // The listener was stopped.
            }
        }

        internal void Add(MqttClientSession session) => _sessions.TryAdd(session, true);

        internal void Remove(MqttClientSession session) => _sessions.TryRemove(session, out _);

        public IMqttServer UseApplicationMessageReceivedHandler(Action<MqttApplicationMessageReceivedEventArgs> handler)
        {
            _messageHandler = handler;
            return this;
        }

        public Task PublishAsync(MqttApplicationMessage applicationMessage)
            => DispatchAsync(applicationMessage, null);

        internal Task DispatchAsync(MqttApplicationMessage message, string senderClientId)
        {
            try
            {
                _messageHandler?.Invoke(new MqttApplicationMessageReceivedEventArgs(senderClientId, message));
            }
            catch { }
            return Task.WhenAll(_sessions.Keys.Select(s => s.DeliverAsync(message)));
        }

        /// <summary>
        /// MQTT 3.1.1 topic matching: "+" is one level, "#" the rest; a topic starting with "$" matches no
        /// filter that starts with a wildcard.
        /// </summary>
        internal static bool IsMatch(string topic, string filter)
        {
            var t = topic.Split('/');
            var f = filter.Split('/');
            if (topic.StartsWith("$") && (f[0] == "+" || f[0] == "#"))
                return false;
            for (int i = 0; i < f.Length; i++)
            {
                if (f[i] == "#")
                    return true;
                if (i >= t.Length || (f[i] != "+" && f[i] != t[i]))
                    return false;
            }
            return t.Length == f.Length;
        }

        public void Dispose()
        {
            try { _listener?.Stop(); } catch { }
            foreach (var session in _sessions.Keys)
                session.Close();
            _sessions.Clear();
        }
    }
}
