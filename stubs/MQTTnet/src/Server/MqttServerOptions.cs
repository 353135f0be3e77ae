// Stands in for MQTTnet 3.x MqttServerOptions: the default TCP endpoint the broker listens on.
using System.Net;

namespace MQTTnet.Server
{
    public class MqttServerOptions
    {
        public IPAddress DefaultEndpointBoundIPAddress { get; set; } = IPAddress.Any;

        public int DefaultEndpointPort { get; set; } = 1883;
    }
}
