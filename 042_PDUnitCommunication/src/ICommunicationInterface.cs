using System;

namespace PDUnit.Communication
{
    /// <summary>
    /// Byte link to a sensor module (serial port, TCP, ...).
    /// </summary>
    public interface ICommunicationInterface
    {
        event EventHandler<CommunicationInterfaceEventArgs> DataReceived;

        void Write(byte[] data);
    }
}
