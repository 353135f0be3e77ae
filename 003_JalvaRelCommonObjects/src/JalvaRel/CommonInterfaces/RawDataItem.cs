using System;

namespace JalvaRel.CommonInterfaces
{
    /// <summary>
    /// One stored block of raw measurement data of a device.
    /// </summary>
    public class RawDataItem : JalvaRel.Data.IDataBlock
    {
        public long Id { get; set; }

        public long DeviceId { get; set; }

        public int Type { get; set; }

        public byte[] Data { get; set; }

        public bool IsDecompressed { get; set; }

        public DateTime Savetime { get; set; }

        public DateTime Starttime { get; set; }

        public byte[] GetData() => Data;
    }
}
