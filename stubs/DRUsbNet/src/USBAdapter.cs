// Stand-in for DRUsbNet.USBAdapter: the vendor's USB-to-RS485 adapter as a Modbus stream resource. The stand-in
// finds no adapter: IsOpen stays false and a read or write throws IOException, as with the adapter unplugged.
using System;
using System.IO;
using Modbus.IO;

namespace DRUsbNet
{
    public class USBAdapter : IStreamResource
    {
        public bool IsOpen { get; private set; }

        public int ReadTimeout { get; set; }

        public int WriteTimeout { get; set; }

        public void DiscardInBuffer()
        {
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            throw new IOException("USB adapter: Device is not connected!");
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            throw new IOException("USB adapter: Device is not connected!");
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
