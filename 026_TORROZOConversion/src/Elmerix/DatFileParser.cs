/*
 * Reads the binary .dat layout from a stream: a fixed-size file header marshalled into
 * DatfileHeader, then patternCount blocks, each a 512-byte header followed by a payload. A block's
 * first byte picks its header structure through GetBlockType. The Deserialize helpers copy raw
 * bytes onto that structure by pinning the array and marshalling from its address. Failures either
 * return null or, on request, throw DatFileParserException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TORROZO.Conversion.ZaltadexOld;

namespace TORROZO.Conversion.Elmerix
{
    /// <summary>
    /// Carries only the message of the failure that stopped parsing.
    /// </summary>
    public class DatFileParserException : Exception
    {
        public DatFileParserException(string message) : base(message)
        {

        }
    }

    public static class DatFileParser
    {
        public static async Task<DatFile> ParseAsync(Stream stream)
        {
            // Runs Parse on a thread-pool thread with throwing off, so failures come back as a
            // null result.
            return await Task.Run(() =>
            {
                return Parse(stream, false);
            });
        }

        public static DatFile Parse(Stream stream, bool throwException = false)
        {
            try
            {
                var file = new DatFile();
                var headerBuffer = new byte[Marshal.SizeOf<DatfileHeader>()];

                // A stream that ends early leaves zeroed header bytes.
                ReadHeader(stream, headerBuffer);

                file.Header = Deserialize<DatfileHeader>(headerBuffer);

                // A count above 256 is not read, and the file comes back with its header and no
                // blocks.
                if (file.Header.patternCount > 256)
                    return file;


                for (int i = 0; i < file.Header.patternCount; i++)
                {
                    var blockHeader = new byte[512];
                    ReadHeader(stream, blockHeader);

                    var type = (PatternType)blockHeader[0];
                    // Bytes 1 to 4 hold an Int32 length that includes this 512-byte header, so a
                    // stored 1536 means 1024 payload bytes; 512 or less means no payload.
                    var length = BitConverter.ToInt32(blockHeader, 1) - blockHeader.Length;
                    var headerType = type.GetBlockType();

                    var block = new DatFileBlock()
                    {
                        Type = type,
                        Header = headerType == null ? null : Deserialize(blockHeader, headerType)
                    };

                    if (length > 0)
                    {
                        block.Data = ReadBlockData(stream, length);
                    }

                    // Blocks of unknown type or with a header that could not be marshalled are
                    // dropped here, after their payload was read, so the stream stays aligned on
                    // the next block.
                    if (block.Header != null)
                        file.Blocks.Add(block);
                }

                return file;
            }
            catch (Exception ex)
            {
                // Only the message is carried into DatFileParserException; without throwException
                // any failure gives null.
                if (throwException)
                    throw new DatFileParserException(ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Fills the buffer over as many reads as the stream needs, stopping early at end of stream.
        /// </summary>
        private static void ReadHeader(Stream stream, byte[] buffer)
        {
            int filled = 0, count;
            // Stream.Read may return fewer bytes than asked, so it loops. At end of stream the
            // rest of the buffer keeps its prior contents, which are zero for a fresh array.
            while (filled < buffer.Length && (count = stream.Read(buffer, filled, buffer.Length - filled)) > 0)
                filled += count;
        }

        /// <summary>
        /// Reads up to length bytes in chunks of at most 81920; an early end of stream gives a
        /// shorter array.
        /// </summary>
        private static byte[] ReadBlockData(Stream stream, int length)
        {
            using (var ms = new MemoryStream())
            {
                var buffer = new byte[81920];
                var remaining = length;
                int read;
                while (remaining > 0 && (read = stream.Read(buffer, 0, Math.Min(buffer.Length, remaining))) > 0)
                {
                    ms.Write(buffer, 0, read);
                    remaining -= read;
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Pattern types without a header structure here return null, which makes Parse drop the
        /// block.
        /// </summary>
        static Type GetBlockType(this PatternType type)
        {
            switch (type)
            {
                case PatternType.AC_Feature:
                    return typeof(ACFeaturePattern);
                case PatternType.AC_Phase:
                    return typeof(ACPhasePattern);
                case PatternType.AC_Waveform:
                    return typeof(ACWaveform);
                case PatternType.TEV_Amp:
                    return typeof(TEVAmplitude);
                case PatternType.HF_PRPD:
                case PatternType.HF_PRPS:
                case PatternType.UHF_PRPD:
                case PatternType.UHF_PRPS:
                case PatternType.AC_PRPD:
                case PatternType.AC_PRPS:
                case PatternType.TEV_PRPD:
                case PatternType.TEV_PRPS:
                    return typeof(PRPD_PRPS);
                case PatternType.AC_Pulse:
                    return typeof(ACFlyPattern);
                case PatternType.USER_DATA:
                    return typeof(USER_DATA);

            }
            return null;
        }

        #region Serialization\Deserialization

        /// <summary>
        /// Returns default(T) when marshalling fails or yields a different type.
        /// </summary>
        public static T Deserialize<T>(this byte[] data)
        {
            var obj = Deserialize(data, typeof(T)); ;

            if (obj is T)
                return (T)obj;

            return default(T);
        }

        public static object Deserialize(this byte[] data, Type type)
        {
            // Pinning stops the array from moving while PtrToStructure reads from its address. The
            // handle is freed in finally, and any marshalling error yields null.
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type);
            }
            catch { }
            finally
            {
                handle.Free();
            }
            return null;
        }

        #endregion
    }
}
