// Stand-in for Modbus.IO.IStreamResource of the NModbus4 fork: the byte stream a master or slave talks over
// (serial port, TCP client, USB or tunnel adapters).
using System;

namespace Modbus.IO
{
    public interface IStreamResource : IDisposable
    {
        /// <summary>Milliseconds; a read that gets nothing in this time throws TimeoutException.</summary>
        int ReadTimeout { get; set; }

        /// <summary>Milliseconds; a write that cannot go out in this time throws TimeoutException.</summary>
        int WriteTimeout { get; set; }

        void DiscardInBuffer();

        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);
    }
}
