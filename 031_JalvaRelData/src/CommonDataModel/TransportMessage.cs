using System;
using System.IO;
using System.IO.Compression;

namespace JalvaRel.Data.CommonDataModel
{
    /// <summary>
    /// Request/answer of a dataset server, carried as XML: a request names the device Id and the
    /// time from which data is wanted; the answer carries the dataset bytes in Data (zlib when
    /// IsCompressed) and its Time, or IsFaulted with a Message.
    /// </summary>
    public class TransportMessage
    {
        public bool IsRequest { get; set; }
        public string Id { get; set; }
        public DateTime Time { get; set; }
        public TransportMessageOption Option { get; set; }
        public bool IsFaulted { get; set; }
        public string Message { get; set; }
        public bool IsCompressed { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// Inflates Data in place when it is marked compressed (zlib: 2-byte header, deflate body).
        /// </summary>
        /// <summary>
        /// The dataset bytes (its channel matrices, see TransportMatrix.ParseMultichannel), inflated if need be.
        /// </summary>
        public byte[] GetMatrix()
        {
            CheckDecompress();
            return Data;
        }

        public void CheckDecompress()
        {
            if (!IsCompressed || Data == null) return;
            using (var input = new MemoryStream(Data, 2, Data.Length - 2))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                deflate.CopyTo(output);
                Data = output.ToArray();
            }
            IsCompressed = false;
        }
    }
}
