// Stands in for MQTTnet 3.x MQTTnet.MqttApplicationMessageReceivedEventArgs: a message that reached a client or the broker.
namespace MQTTnet
{
    public class MqttApplicationMessageReceivedEventArgs
    {
        public MqttApplicationMessageReceivedEventArgs(string clientId, MqttApplicationMessage applicationMessage)
        {
            ClientId = clientId;
            ApplicationMessage = applicationMessage;
        }

        /// <summary>
        /// The sender's client id; null for a message the broker itself published.
        /// </summary>
        public string ClientId { get; }

        public MqttApplicationMessage ApplicationMessage { get; }
    }
}
