using System;
using System.Collections.Generic;
using System.IO;
using Ionic.Zlib;

namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// A measurement of a device as kept in a .ms file (XML): the device type, the time and the dataset's blocks.
    /// </summary>
    public class DeviceMeasurement
    {
        public class Block : IDataBlock
        {
            public int Type { get; set; }

            public byte[] Data { get; set; }

            /// <summary>
            /// Data is zlib-packed.
            /// </summary>
            public bool IsArchived { get; set; }

            public byte[] GetData()
            {
                if (!IsArchived || Data == null)
                {
                    return Data;
                }
                using (var input = new MemoryStream(Data))
                using (var zlib = new ZlibStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    zlib.CopyTo(output);
                    return output.ToArray();
                }
            }
        }

        public string DeviceType { get; set; }

        public DateTime Time { get; set; } = DateTime.Now;

        public List<Block> Blocks { get; set; } = new List<Block>();
    }
}
