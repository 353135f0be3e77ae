// Stands in for MQTTnet 3.x MQTTnet.MqttFactory: creates the client and the broker of this stand-in.
using MQTTnet.Client;
using MQTTnet.Server;

namespace MQTTnet
{
    public class MqttFactory
    {
        public MqttClient CreateMqttClient() => new MqttClient();

        public IMqttServer CreateMqttServer() => new MqttServer();
    }
}
