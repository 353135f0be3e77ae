// Stands in for MQTTnet 3.x MQTTnet.Client.MqttClient (with the IMqttClient extension methods the code calls):
// an MQTT 3.1.1 client over TCP with clean sessions, QoS 0/1/2 both ways and keep-alive pings.
// As in MQTTnet 3, the disconnected handler also runs (on its own task) after a failed connect attempt.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client.Disconnecting;
using MQTTnet.Client.Options;
using MQTTnet.Exceptions;
using MQTTnet.Implementations;
using MQTTnet.Protocol;

namespace MQTTnet.Client
{
    public class MqttClient : IDisposable
    {
        private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]>> _pending = new ConcurrentDictionary<int, TaskCompletionSource<byte[]>>();
        private Func<MqttClientDisconnectedEventArgs, Task> _disconnectedHandler;
        private Action<MqttApplicationMessageReceivedEventArgs> _messageHandler;
        private volatile MqttChannel _channel;
        private IMqttClientOptions _options;
        private int _packetId;
        private bool _disposed;

        public bool IsConnected => _channel != null;

        public MqttClient UseDisconnectedHandler(Func<MqttClientDisconnectedEventArgs, Task> handler)
        {
            _disconnectedHandler = handler;
            return this;
        }

        public MqttClient UseApplicationMessageReceivedHandler(Action<MqttApplicationMessageReceivedEventArgs> handler)
        {
            _messageHandler = handler;
            return this;
        }

        public async Task ConnectAsync(IMqttClientOptions options, CancellationToken cancellationToken = default)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(MqttClient));
            MqttChannel channel = null;
            try
            {
                _options = options;
                var tcp = new TcpClient();
                var connect = tcp.ConnectAsync(options.Server, options.Port);
                if (await Task.WhenAny(connect, Task.Delay(options.CommunicationTimeout)) != connect)
                {
                    tcp.Close();
                    throw new MqttCommunicationException($"Connecting to {options.Server}:{options.Port} timed out.");
                }
                await connect;
                channel = new MqttChannel(tcp);

                var body = new MemoryStream();
                MqttChannel.WriteString(body, "MQTT");
                body.WriteByte(4);      // protocol level 3.1.1
                // Clean session is always set and only the client id follows, so credentials, a
                // will message, TLS and a clean-session choice in the options have no effect here,
                // whereas MQTTnet 3 applies them.
                body.WriteByte(0x02);   // clean session
                MqttChannel.WriteUInt16(body, (int)options.KeepAlivePeriod.TotalSeconds);
                MqttChannel.WriteString(body, options.ClientId);
                await channel.WriteAsync(MqttChannel.Connect, 0, body.ToArray());

                var read = channel.ReadAsync();
                if (await Task.WhenAny(read, Task.Delay(options.CommunicationTimeout)) != read)
                    throw new MqttCommunicationException("No CONNACK from the server in time.");
                var connAck = await read;
                // A refused connection throws MqttCommunicationException here, where MQTTnet 3
                // throws its subclass MqttConnectingFailedException carrying the result code.
                if (connAck.Type != MqttChannel.ConnAck || connAck.Body.Length < 2 || connAck.Body[1] != 0)
                    throw new MqttCommunicationException($"The server refused the connection (code {(connAck.Body.Length > 1 ? connAck.Body[1] : -1)}).");

                _channel = channel;
                _ = Task.Run(() => ReceiveAsync(channel));
                _ = Task.Run(() => KeepAliveAsync(channel, options.KeepAlivePeriod));
            }
            catch (Exception ex)
            {
                channel?.Dispose();
                if (!_disposed)
                    RaiseDisconnected(false, ex);
                throw ex is MqttCommunicationException ? ex : new MqttCommunicationException(ex.Message, ex);
            }
        }

        public async Task SubscribeAsync(params MqttTopicFilter[] topicFilters)
        {
            var channel = ConnectedChannel();
            var id = NextPacketId();
            var body = new MemoryStream();
            MqttChannel.WriteUInt16(body, id);
            foreach (var filter in topicFilters)
            {
                MqttChannel.WriteString(body, filter.Topic);
                body.WriteByte((byte)filter.QualityOfServiceLevel);
            }
            var ack = Expect(MqttChannel.SubAck, id);
            await channel.WriteAsync(MqttChannel.Subscribe, 2, body.ToArray());
            // The SUBACK return codes are not read and nothing is returned, so a refused filter
            // still completes normally, whereas MQTTnet 3 returns a result with a code for each
            // filter.
            await WaitAsync(ack);
        }

        /// <summary>
        /// Completes when the message is sent (QoS 0), acknowledged (QoS 1) or the four-way handshake ends (QoS 2).
        /// </summary>
        public async Task PublishAsync(MqttApplicationMessage applicationMessage)
        {
            // Nothing is returned on completion, whereas MQTTnet 3 returns a publish result with a
            // reason code.
            var channel = ConnectedChannel();
            var qos = applicationMessage.QualityOfServiceLevel;
            if (qos == MqttQualityOfServiceLevel.AtMostOnce)
            {
                await channel.WritePublishAsync(applicationMessage, qos, 0);
                return;
            }
            var id = NextPacketId();
            var ack = Expect(qos == MqttQualityOfServiceLevel.AtLeastOnce ? MqttChannel.PubAck : MqttChannel.PubRec, id);
            await channel.WritePublishAsync(applicationMessage, qos, id);
            await WaitAsync(ack);
            if (qos == MqttQualityOfServiceLevel.ExactlyOnce)
            {
                var comp = Expect(MqttChannel.PubComp, id);
                await channel.WriteAckAsync(MqttChannel.PubRel, id);
                await WaitAsync(comp);
            }
        }

        public async Task DisconnectAsync()
        {
            var channel = _channel;
            if (channel == null)
                return;
            try
            {
                await channel.WriteAsync(MqttChannel.Disconnect, 0, new byte[0]);
            }
            catch { }
            Close(channel);
            RaiseDisconnected(true, null);
        }

        private async Task ReceiveAsync(MqttChannel channel)
        {
            try
            {
                while (true)
                {
                    var packet = await channel.ReadAsync();
                    if (packet.Type == MqttChannel.Publish)
                    {
                        var message = MqttChannel.ReadPublish(packet.Flags, packet.Body, out var id);
                        if (message.QualityOfServiceLevel == MqttQualityOfServiceLevel.AtLeastOnce)
                            await channel.WriteAckAsync(MqttChannel.PubAck, id);
                        else if (message.QualityOfServiceLevel == MqttQualityOfServiceLevel.ExactlyOnce)
                            await channel.WriteAckAsync(MqttChannel.PubRec, id);
                        try
                        {
                            _messageHandler?.Invoke(new MqttApplicationMessageReceivedEventArgs(_options.ClientId, message));
                        }
                        catch { }
                    }
                    else if (packet.Type == MqttChannel.PubRel)
                    {
                        int p = 0;
                        await channel.WriteAckAsync(MqttChannel.PubComp, MqttChannel.ReadUInt16(packet.Body, ref p));
                    }
                    else if (packet.Body.Length >= 2)
                    {
                        int p = 0;
                        if (_pending.TryRemove(packet.Type << 16 | MqttChannel.ReadUInt16(packet.Body, ref p), out var waiter))
                            waiter.TrySetResult(packet.Body);
                    }
                }
            }
            catch (Exception ex)
            {
                // A channel closed by DisconnectAsync or Dispose is no longer the current one.
                if (_channel == channel && !_disposed)
                {
                    Close(channel);
                    RaiseDisconnected(true, ex);
                }
            }
        }

        private async Task KeepAliveAsync(MqttChannel channel, TimeSpan period)
        {
            if (period <= TimeSpan.Zero)
                return;
            try
            {
                while (_channel == channel)
                {
                    await Task.Delay(period);
                    if (_channel == channel)
                        await channel.WriteAsync(MqttChannel.PingReq, 0, new byte[0]);
                }
            }
            catch { }
        }

        private MqttChannel ConnectedChannel()
            => _channel ?? throw new MqttCommunicationException("The client is not connected.");

        private int NextPacketId()
            => Interlocked.Increment(ref _packetId) % 65535 + 1;

        private Task<byte[]> Expect(int type, int packetId)
        {
            var waiter = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[type << 16 | packetId] = waiter;
            return waiter.Task;
        }

        private async Task WaitAsync(Task<byte[]> ack)
        {
            if (await Task.WhenAny(ack, Task.Delay(_options.CommunicationTimeout)) != ack)
                throw new MqttCommunicationException("No acknowledgement from the server in time.");
            await ack;
        }

        private void Close(MqttChannel channel)
        {
            if (Interlocked.CompareExchange(ref _channel, null, channel) == channel)
            {
                channel.Dispose();
                foreach (var key in _pending.Keys)
                    if (_pending.TryRemove(key, out var waiter))
                        waiter.TrySetException(new MqttCommunicationException("The connection was closed."));
            }
        }

        private void RaiseDisconnected(bool wasConnected, Exception exception)
        {
            var handler = _disconnectedHandler;
            if (handler != null)
                Task.Run(() => handler(new MqttClientDisconnectedEventArgs(wasConnected, exception)));
        }

        public void Dispose()
        {
            _disposed = true;
            var channel = _channel;
            if (channel != null)
                Close(channel);
        }
    }
}
