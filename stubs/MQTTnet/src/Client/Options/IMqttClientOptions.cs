// Stands in for MQTTnet 3.x MQTTnet.Client.Options.IMqttClientOptions (TCP channel only).
using System;

namespace MQTTnet.Client.Options
{
    public interface IMqttClientOptions
    {
        string ClientId { get; }
        string Server { get; }
        int Port { get; }
        TimeSpan CommunicationTimeout { get; }
        TimeSpan KeepAlivePeriod { get; }
        /// <summary>
        /// An MQTT 5 property; MQTT 3.1.1 has no way to send it, so it is kept and not used.
        /// </summary>
        uint MaximumPacketSize { get; }
    }
}
