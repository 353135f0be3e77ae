/*
 * Wraps an MQTTnet client that connects to one TCP broker, subscribes to the configured topic
 * filters after each successful connect, and reconnects on its own after a drop. Start builds the
 * options and the client, registers the disconnect handler, then makes the first attempt. Stop
 * sets the stop flag before disconnecting so the handler does not reconnect. Connect errors are
 * swallowed, so Start can return while the client is still not connected.
 */
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Client.Options;
using System;
using System.Threading.Tasks;

namespace RENVITOR.DataReader.MQTT
{
    public class GLBMQTTClient : IDisposable
    {
        #region ---- Init & Props ----

        public GLBMQTTClient(string address, int port = 1883)
        {
            Address = address;
            Port = port;
        }

        public string Address { get; }
        public int Port { get; }
        public MqttClient Client { get; private set; }

        public void Dispose()
        {
            try
            {
                Client?.Dispose();
            }
            catch
            {

            }
        }

        #endregion


        #region ---- Connection ----

        public MqttTopicFilter[] TopicFilter { get; set; }
        public IMqttClientOptions Options { get; private set; }
        /// <summary>
        /// Written by Start and Stop and read inside the disconnect handler, which MQTTnet runs on
        /// its own task; volatile makes each read see the latest write.
        /// </summary>
        private volatile bool _stopRequested;
        public async Task Start()
        {
            _stopRequested = false;
            Options = new MqttClientOptionsBuilder()
                .WithTcpServer(Address, Port)
                .WithCommunicationTimeout(TimeSpan.FromSeconds(60))
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(60))
                .WithMaximumPacketSize(50 * 1024 * 1024) //50 MB
                .Build();

            var factory = new MqttFactory();
            Client = factory.CreateMqttClient() as MqttClient;

            Client.UseDisconnectedHandler(async (e) =>
            {
                if (_stopRequested)
                    return;
                // The flag is checked again after the 5-second wait because Stop may have been
                // called during it.
                await Task.Delay(TimeSpan.FromSeconds(5));
                if (!_stopRequested)
                    await TryConnect(Options);
            });

            await TryConnect(Options);
        }

        private async Task TryConnect(IMqttClientOptions options)
        {
            try
            {
                await Client.ConnectAsync(options);

                // TopicFilter is read on every connect, so filters set before Start are subscribed
                // again after each reconnect.
                if (TopicFilter != null)
                    await Client.SubscribeAsync(TopicFilter);
            }
            catch
            {
            }
        }
       
        public async Task Stop()
        {
            _stopRequested = true;
            // Before Start, Client is null and this completes at once.
            await (Client?.DisconnectAsync() ?? Task.CompletedTask);
        }

        #endregion
    }
}
