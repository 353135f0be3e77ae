/*
 * Compress writes each block's record into an in-memory buffer, then LZMA-packs that buffer behind
 * an unpacked header; GetBlocks reads that header, unpacks exactly the stated length and splits
 * the result back into blocks. The two methods mirror each other's record layout, so a change to
 * one must be made in the other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalvaRel.Data.CommonDataModel;
using SharpCompress.Compressors.LZMA;

namespace JalvaRel.Data
{
    /// <summary>
    /// Packs the blocks of a dataset into one LZMA stream (dat_signals type 3) and back. The stream holds the 5
    /// LZMA property bytes, the unpacked length (64 bits) and then, LZMA-packed, per block: type (32 bits), archived
    /// flag (1 byte), length (32 bits) and the block's bytes; numbers little-endian.
    /// </summary>
    public static class BlockCompressor
    {
        public static byte[] Compress<T>(IEnumerable<T> blocks, Func<T, byte[]> dataSelector, Func<T, int> numberSelector, Func<T, bool> compressedSelector)
        {
            byte[] raw;
            using (var plain = new MemoryStream())
            using (var writer = new BinaryWriter(plain))
            {
                foreach (var block in blocks)
                {
                    // Null data is written as zero bytes, so GetBlocks gives that block back as an
                    // empty array, not null.
                    var data = dataSelector(block) ?? new byte[0];
                    writer.Write(numberSelector(block));
                    writer.Write(compressedSelector(block));
                    writer.Write(data.Length);
                    writer.Write(data);
                }
                writer.Flush();
                raw = plain.ToArray();
            }
            using (var output = new MemoryStream())
            {
                // The LZMA stream is disposed before output.ToArray so that the encoder flushes
                // its last bytes into output.
                using (var lzma = new LzmaStream(new LzmaEncoderProperties(), false, output))
                {
                    // These 5 property bytes and the 8-byte length go into output unpacked, before
                    // any packed bytes: 13 bytes in all, the offset GetBlocks starts decoding at.
                    output.Write(lzma.Properties, 0, lzma.Properties.Length);
                    output.Write(BitConverter.GetBytes((long)raw.Length), 0, 8);
                    lzma.Write(raw, 0, raw.Length);
                }
                return output.ToArray();
            }
        }

        public static IEnumerable<DeviceMeasurement.Block> GetBlocks(byte[] packed)
        {
            var properties = new byte[5];
            Array.Copy(packed, properties, 5);
            var length = BitConverter.ToInt64(packed, 5);
            var raw = new byte[length];
            // The input skips the 13-byte header, and the stated length tells the decoder where
            // the data ends.
            using (var input = new MemoryStream(packed, 13, packed.Length - 13))
            using (var lzma = new LzmaStream(properties, input, packed.Length - 13, length))
            {
                int done = 0;
                // Read may return fewer bytes than asked for, so this loops until all of them
                // arrive; a read of zero before then means the data is cut short.
                while (done < length)
                {
                    var read = lzma.Read(raw, done, (int)length - done);
                    if (read <= 0)
                        throw new InvalidDataException("Packed blocks end early.");
                    done += read;
                }
            }
            var result = new List<DeviceMeasurement.Block>();
            using (var reader = new BinaryReader(new MemoryStream(raw)))
            {
                // Each record takes 9 bytes plus its data, so a block with 100 bytes of data uses
                // 109 bytes.
                while (reader.BaseStream.Position < raw.Length)
                {
                    var type = reader.ReadInt32();
                    var archived = reader.ReadBoolean();
                    var data = reader.ReadBytes(reader.ReadInt32());
                    result.Add(new DeviceMeasurement.Block { Type = type, IsArchived = archived, Data = data });
                }
            }
            return result;
        }
    }
}
