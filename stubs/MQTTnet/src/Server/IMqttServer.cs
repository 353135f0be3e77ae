// Stands in for MQTTnet 3.x MQTTnet.Server.IMqttServer (the members the code calls).
using System;
using System.Threading.Tasks;

namespace MQTTnet.Server
{
    public interface IMqttServer : IDisposable
    {
        Task StartAsync(MqttServerOptions options);

        /// <summary>
        /// Delivers a message from the broker itself to every client subscribed to its topic.
        /// </summary>
        Task PublishAsync(MqttApplicationMessage applicationMessage);

        /// <summary>
        /// The handler sees every message the broker routes, from clients and from PublishAsync.
        /// </summary>
        IMqttServer UseApplicationMessageReceivedHandler(Action<MqttApplicationMessageReceivedEventArgs> handler);
    }
}
