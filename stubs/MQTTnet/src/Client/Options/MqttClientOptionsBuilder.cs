// Stands in for MQTTnet 3.x MQTTnet.Client.Options.MqttClientOptionsBuilder (the calls the code makes).
using System;

namespace MQTTnet.Client.Options
{
    public class MqttClientOptionsBuilder
    {
        private readonly MqttClientOptions _options = new MqttClientOptions();

        public MqttClientOptionsBuilder WithTcpServer(string server, int? port = null)
        {
            _options.Server = server;
            // A null port becomes 1883 here at once; MQTTnet keeps it null and picks 1883, or 8883
            // with TLS, when it connects.
            _options.Port = port ?? 1883;
            return this;
        }

        public MqttClientOptionsBuilder WithCommunicationTimeout(TimeSpan value)
        {
            _options.CommunicationTimeout = value;
            return this;
        }

        public MqttClientOptionsBuilder WithKeepAlivePeriod(TimeSpan value)
        {
            _options.KeepAlivePeriod = value;
            return this;
        }

        public MqttClientOptionsBuilder WithMaximumPacketSize(uint value)
        {
            _options.MaximumPacketSize = value;
            return this;
        }

        public IMqttClientOptions Build()
        {
            if (string.IsNullOrEmpty(_options.Server))
                throw new InvalidOperationException("A TCP server must be set (WithTcpServer).");
            return _options;
        }
    }
}
