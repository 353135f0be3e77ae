/*
 * Re-encodes payloads with zlib compression.
 */
using JalvaRel.Data;
using RENVITOR.Data.Utils;
using Ionic.Zlib;
using Modbus.Device;

namespace JalvaRel.Server
{
    public static class ServerUtils
    {
        public static byte[] Compress(byte[] data)
        {
            return ZlibStream.CompressBuffer(data);
        }

        /// <summary>
        /// With RepackNeeded false the input returns untouched. archived above zero marks the input
        /// as deflate-compressed, so it is expanded first; expanded data under 1024 bytes returns
        /// the original bytes and flag, larger data is recompressed and archived becomes 1. E.g.
        /// archived 0 with 4000 bytes gives zlib output and archived 1; with 500 bytes the input
        /// comes back. Any exception restores archived and returns the input.
        /// </summary>
        public static byte[] Repack(byte[] data, ref int archived)
        {
            if (!RepackNeeded)
            {
                return data;
            }

            int arch = archived;
            try
            {
                byte[] bytes = data;
                if (archived > 0)
                {
                    bytes = CompressionUtils.DecompressDeflateStream(data);
                }
                else
                {
                    bytes = data;
                }

                if (bytes.Length < 1024)
                {
                    return data;
                }

                archived = 1;
                return Compress(bytes);
            }
            catch
            {
                archived = arch;
                return data;
            }
        }

        public static bool RepackNeeded { get; set; } = true;
    }
}
