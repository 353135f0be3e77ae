// Stands in for MQTTnet 3.x MQTTnet.Server.MqttServerOptionsBuilder (endpoint address and port).
using System.Net;

namespace MQTTnet.Server
{
    public class MqttServerOptionsBuilder
    {
        private readonly MqttServerOptions _options = new MqttServerOptions();

        public MqttServerOptionsBuilder WithDefaultEndpointBoundIPAddress(IPAddress value)
        {
            _options.DefaultEndpointBoundIPAddress = value;
            return this;
        }

        public MqttServerOptionsBuilder WithDefaultEndpointPort(int value)
        {
            _options.DefaultEndpointPort = value;
            return this;
        }

        public MqttServerOptions Build() => _options;
    }
}
