/*
 * Inflates a byte array made of a two-byte header, such as the zlib header, followed by raw
 * deflate data, and returns the decompressed bytes.
 */
using System.IO;
using System.IO.Compression;

namespace RENVITOR.Data.Utils
{
    /// <summary>
    /// 压缩辅助类
    /// </summary>
    public static class CompressionUtils
    {
        public static byte[] DecompressDeflateStream(byte[] input)
        {
            using (var stream = new MemoryStream(input))
            using (var outMemoryStream = new MemoryStream())
            {
                // DeflateStream reads only raw deflate data, so starting at offset 0 would make it
                // misread the header bytes.
                stream.Seek(2, SeekOrigin.Begin);
                using (var zipStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    zipStream.CopyTo(outMemoryStream);
                }
                return outMemoryStream.ToArray();
            }
        }
    }
}
