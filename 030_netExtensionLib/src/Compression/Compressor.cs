/*
 * Turns bytes back into an object: CompressionUtils.DecompressDeflateStream inflates them, and
 * BinaryFormatter deserializes the result from a memory stream, returning the object graph as
 * object.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using RENVITOR.Data.Utils;

namespace netExtensionLib.Compression
{
    /// <summary>
    /// Objects kept as a zlib-packed binary serialization image.
    /// </summary>
    public static class Compressor
    {
        public static object DecompressDesrialize(byte[] data)
        {
            using (var stream = new MemoryStream(CompressionUtils.DecompressDeflateStream(data)))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
