/*
 * Event arguments that hand the bytes received by an ICommunicationInterface to DataReceived
 * handlers.
 */
using System;

namespace PDUnit.Communication
{
    public class CommunicationInterfaceEventArgs : EventArgs
    {
        public CommunicationInterfaceEventArgs(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}
