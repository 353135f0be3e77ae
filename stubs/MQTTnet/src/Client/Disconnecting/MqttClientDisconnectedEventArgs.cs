// Stands in for MQTTnet 3.x MQTTnet.Client.Disconnecting.MqttClientDisconnectedEventArgs.
using System;

namespace MQTTnet.Client.Disconnecting
{
    public class MqttClientDisconnectedEventArgs : EventArgs
    {
        public MqttClientDisconnectedEventArgs(bool clientWasConnected, Exception exception)
        {
            ClientWasConnected = clientWasConnected;
            Exception = exception;
        }

        /// <summary>
        /// False when a connect attempt failed (the handler runs for those too, as in MQTTnet 3).
        /// </summary>
        public bool ClientWasConnected { get; }

        public Exception Exception { get; }

        public override string ToString()
            => $"Disconnected (was connected: {ClientWasConnected}){(Exception == null ? "" : ": " + Exception.Message)}";
    }
}
