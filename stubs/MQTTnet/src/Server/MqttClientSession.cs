// Stands in for MQTTnet 3.x's broker-side client session: one connected client of the stand-in broker,
// its subscriptions, and the QoS handshakes on both directions.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Implementations;
using MQTTnet.Protocol;

namespace MQTTnet.Server
{
    internal sealed class MqttClientSession
    {
        private readonly ConcurrentDictionary<string, MqttQualityOfServiceLevel> _subscriptions = new ConcurrentDictionary<string, MqttQualityOfServiceLevel>();
        private readonly MqttServer _server;
        private readonly MqttChannel _channel;
        private int _packetId;

        public MqttClientSession(MqttServer server, TcpClient tcp)
        {
            _server = server;
            _channel = new MqttChannel(tcp);
        }

        public string ClientId { get; private set; }

        public async Task RunAsync()
        {
            try
            {
                var connect = await _channel.ReadAsync();
                if (connect.Type != MqttChannel.Connect)
                    return;
                int p = 0;
                var protocol = MqttChannel.ReadString(connect.Body, ref p);
                var level = connect.Body[p];
                p += 4; // level, flags, keep-alive
                ClientId = MqttChannel.ReadString(connect.Body, ref p);
                // Only protocol level 4 (MQTT 3.1.1) is let in; MQTTnet's broker also accepts MQTT
                // 3.1 and MQTT 5 clients.
                if (protocol != "MQTT" || level != 4)
                {
                    await _channel.WriteAsync(MqttChannel.ConnAck, 0, new byte[] { 0, 1 }); // unacceptable protocol version
                    return;
                }
                if (ClientId.Length == 0)
                    ClientId = Guid.NewGuid().ToString("N");
                _server.Add(this);
                await _channel.WriteAsync(MqttChannel.ConnAck, 0, new byte[] { 0, 0 });

                while (true)
                {
                    var packet = await _channel.ReadAsync();
                    p = 0;
                    // UNSUBSCRIBE and any other unlisted type get no answer and change nothing;
                    // MQTTnet's broker removes the filters and answers with UNSUBACK.
                    switch (packet.Type)
                    {
                        case MqttChannel.Publish:
                            var message = MqttChannel.ReadPublish(packet.Flags, packet.Body, out var id);
                            if (message.QualityOfServiceLevel == MqttQualityOfServiceLevel.AtLeastOnce)
                                await _channel.WriteAckAsync(MqttChannel.PubAck, id);
                            else if (message.QualityOfServiceLevel == MqttQualityOfServiceLevel.ExactlyOnce)
                                await _channel.WriteAckAsync(MqttChannel.PubRec, id);
                            _ = _server.DispatchAsync(message, ClientId);
                            break;
                        case MqttChannel.PubRec:
                            await _channel.WriteAckAsync(MqttChannel.PubRel, MqttChannel.ReadUInt16(packet.Body, ref p));
                            break;
                        case MqttChannel.PubRel:
                            await _channel.WriteAckAsync(MqttChannel.PubComp, MqttChannel.ReadUInt16(packet.Body, ref p));
                            break;
                        case MqttChannel.Subscribe:
                            var ack = new MemoryStream();
                            MqttChannel.WriteUInt16(ack, MqttChannel.ReadUInt16(packet.Body, ref p));
                            while (p < packet.Body.Length)
                            {
                                var filter = MqttChannel.ReadString(packet.Body, ref p);
                                var qos = (MqttQualityOfServiceLevel)Math.Min(packet.Body[p++] & 3, 2);
                                _subscriptions[filter] = qos;
                                ack.WriteByte((byte)qos);
                            }
                            await _channel.WriteAsync(MqttChannel.SubAck, 0, ack.ToArray());
                            break;
                        case MqttChannel.PingReq:
                            await _channel.WriteAsync(MqttChannel.PingResp, 0, new byte[0]);
                            break;
                        case MqttChannel.Disconnect:
                            return;
                    }
                }
            }
            catch
            {
                // The client went away.
            }
            finally
            {
                _server.Remove(this);
                _channel.Dispose();
            }
        }

        /// <summary>
        /// Sends the message at the lower of its QoS and the highest QoS this client subscribed with for its topic.
        /// </summary>
        public async Task DeliverAsync(MqttApplicationMessage message)
        {
            int granted = -1;
            foreach (var subscription in _subscriptions)
                if (MqttServer.IsMatch(message.Topic, subscription.Key))
                    granted = Math.Max(granted, (int)subscription.Value);
            if (granted < 0)
                return;
            var qos = (MqttQualityOfServiceLevel)Math.Min(granted, (int)message.QualityOfServiceLevel);
            try
            {
                await _channel.WritePublishAsync(message, qos, Interlocked.Increment(ref _packetId) % 65535 + 1);
            }
            catch
            {
                Close();
            }
        }

        public void Close() => _channel.Dispose();
    }
}
