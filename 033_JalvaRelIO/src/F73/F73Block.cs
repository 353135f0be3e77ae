using System;
using System.IO;
using Ionic.Zlib;
using JalvaRel.Data;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// One data block of a dataset read by function 73 (or stored in dat_signals): its type, its bytes and whether the
    /// bytes are zlib-packed (Archived).
    /// </summary>
    public class F73Block : IDataBlock
    {
        public F73Block()
        {
        }

        public F73Block(byte[] data, int type, bool archived = false)
        {
            Data = data;
            Type = type;
            Archived = archived;
        }

        public long Id { get; set; }

        public int Type { get; set; }

        public byte[] Data { get; set; }

        public bool Archived { get; set; }

        public bool IsArchived => Archived;

        public DateTime SaveTime { get; set; }

        public bool HasData => Data != null && Data.Length > 0;

        /// <summary>
        /// The block's bytes, unpacked when archived.
        /// </summary>
        public byte[] GetData()
        {
            if (!Archived || !HasData)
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

        public override string ToString()
        {
            return $"Type {Type}, {Data?.Length ?? 0} bytes{(Archived ? " (archived)" : "")}";
        }
    }
}
