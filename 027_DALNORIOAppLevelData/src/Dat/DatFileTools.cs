using System;
using System.Collections.Generic;
using System.IO;
using DALNORIO.AppLevel.Data.Stack;

namespace DALNORIO.AppLevel.Data.Dat
{
    public static class DatFileTools
    {
        /// <summary>
        /// Size of a DAT file's header, the least a DAT file holds.
        /// </summary>
        public const int HeaderSize = 512;

        /// <summary>
        /// Splits a data frame (layout at <see cref="DataFrame"/>) into its header and the bytes of each DAT file.
        /// A frame shorter than its header, or a DAT file whose length is under 512 bytes or runs past the
        /// frame's end, makes the frame unreadable (InvalidDataException).
        /// </summary>
        public static List<byte[]> ParseFrameAsByteArray(byte[] payload, out DataFrame frame)
        {
            if (payload == null || payload.Length < DataFrameHeader.Size)
                throw new InvalidDataException("The data frame is shorter than its header.");
            frame = new DataFrame(new DataFrameHeader(new FrameSensorId(payload, 0)));

            var files = new List<byte[]>();
            for (int offset = DataFrameHeader.Size; offset < payload.Length;)
            {
                var length = payload.Length - offset < 4 ? -1 : BitConverter.ToInt32(payload, offset);
                if (length < HeaderSize || length > payload.Length - offset)
                    throw new InvalidDataException($"DAT file {files.Count + 1} of the frame: length {length}, {payload.Length - offset} bytes left.");
                var file = new byte[length];
                Buffer.BlockCopy(payload, offset, file, 0, length);
                files.Add(file);
                offset += length;
            }
            return files;
        }
    }
}
