// Stands in for MQTTnet 3.x MQTTnet.Client.Options.MqttClientOptions, with MQTTnet 3's defaults.
using System;

namespace MQTTnet.Client.Options
{
    public class MqttClientOptions : IMqttClientOptions
    {
        public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Real MQTTnet holds server and port in ChannelOptions instead.
        /// </summary>
        public string Server { get; set; }
        public int Port { get; set; } = 1883;
        public TimeSpan CommunicationTimeout { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);
        public uint MaximumPacketSize { get; set; }
    }
}
