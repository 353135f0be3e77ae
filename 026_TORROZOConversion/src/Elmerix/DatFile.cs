/*
 * Holds a parsed .dat file as its header plus an ordered list of blocks, each keeping its pattern
 * type, its marshalled header object and its raw payload bytes. GetNoiseFile searches the block
 * headers for a linked noise file name. The static parse methods turn a block's raw bytes into a
 * flat or two-dimensional double array according to the declared element type, which DatConverter
 * uses to build count grids.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TORROZO.Conversion.ZaltadexOld;

namespace TORROZO.Conversion.Elmerix
{
    public class DatFile
    {
        /// <summary>
        /// Filled from the marshalled file header, whose pattern count decides how many blocks the
        /// parser reads.
        /// </summary>
        public DatfileHeader Header { get; set; }

        /// <summary>
        /// Keeps, in file order, only the blocks whose header type is known and could be
        /// marshalled.
        /// </summary>
        public List<DatFileBlock> Blocks { get; } = new List<DatFileBlock>();

        /// <summary>
        /// Scans blocks in file order and looks only at PRPD/PRPS and AC feature headers. The link
        /// field is decoded as UTF-8 with trailing NUL padding trimmed, so an all-padding field
        /// counts as empty and the search moves on. Returns null when no block names a file.
        /// </summary>
        public string GetNoiseFile()
        {
            foreach (var block in Blocks)
            {
                switch (block.Type)
                {
                    case PatternType.HF_PRPD:
                    case PatternType.HF_PRPS:
                    case PatternType.UHF_PRPD:
                    case PatternType.UHF_PRPS:
                    case PatternType.AC_PRPD:
                    case PatternType.AC_PRPS:
                    case PatternType.TEV_PRPD:
                    case PatternType.TEV_PRPS:
                        {
                            if (block.Header is PRPD_PRPS info)
                            {
                                var noiseFile = Encoding.UTF8.GetString(info.linkedNoiseData)?.TrimEnd('\0');

                                if (!string.IsNullOrEmpty(noiseFile))
                                    return noiseFile;
                            }
                            break;
                        }
                    case PatternType.AC_Feature:
                        {
                            if (block.Header is ACFeaturePattern info)
                            {
                                var noiseFile = Encoding.UTF8.GetString(info.linkedNoiseData)?.TrimEnd('\0');

                                if (!string.IsNullOrEmpty(noiseFile))
                                    return noiseFile;
                            }
                            break;
                        }
                }
            }

            return null;
        }
    }

    public class DatFileBlock
    {
        public PatternType Type { get; set; }

        /// <summary>
        /// The marshalled header object, whose type the block's pattern type selects (for example
        /// PRPD_PRPS); callers test it with pattern matching.
        /// </summary>
        public object Header { get; set; }

        /// <summary>
        /// Payload after the 512-byte block header. It is null when the declared length leaves no
        /// payload, and it can be shorter than declared if the stream ended early.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Reads raw as a flat array of the declared element type and widens each element to
        /// double. A null input gives an empty array, and types not listed are read as 32-bit
        /// signed ints.
        /// </summary>
        public static double[] ParseArray(byte[] raw, DataType type)
        {
            if (raw == null)
                return new double[0];
            switch (type)
            {
                case DataType.type_int64:
                    {
                        var buffer = new long[raw.Length / 8];
                        // BlockCopy copies only whole elements here, since the element count comes
                        // from the integer division raw.Length / 8. Trailing bytes of a length
                        // that is not a multiple of 8 are left out of the copy.
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * 8);
                        var array = new double[buffer.Length];
                        for (int i = 0; i < array.Length; i++)
                        {
                            array[i] = buffer[i];
                        }
                        return array;
                    }
                case DataType.type_uint8:
                    {
                        // Bytes need no reinterpretation, so they are widened one by one without a
                        // block copy.
                        var array = new double[raw.Length];
                        for (int i = 0; i < array.Length; i++)
                        {
                            array[i] = raw[i];
                        }
                        return array;
                    }
                case DataType.type_int8:
                    {
                        // BlockCopy reinterprets each byte as signed, so 0xFF becomes -1.
                        var buffer = new sbyte[raw.Length / 1];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, raw.Length);
                        var array = new double[buffer.Length];
                        for (int i = 0; i < array.Length; i++)
                        {
                            array[i] = buffer[i];
                        }
                        return array;
                    }
                case DataType.type_int16:
                    {
                        // Same whole-element rule as the int64 case, so an odd byte count leaves
                        // out its last byte.
                        var buffer = new Int16[raw.Length / 2];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * 2);
                        var array = new double[buffer.Length];
                        for (int i = 0; i < array.Length; i++)
                        {
                            array[i] = buffer[i];
                        }
                        return array;
                    }
                case DataType.type_double:
                    {
                        var buffer = new double[raw.Length / 8];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * 8);
                        var array = new double[buffer.Length];
                        for (int i = 0; i < array.Length; i++)
                        {
                            array[i] = buffer[i];
                        }
                        return array;
                    }
                case DataType.type_float:
                    {
                        var buffer = new float[raw.Length / 4];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * 4);
                        var array = new double[buffer.Length];
                        for (int i = 0; i < array.Length; i++)
                        {
                            array[i] = buffer[i];
                        }
                        return array;
                    }
                default:
                    {
                        // Every type not matched above is read as 4-byte signed integers.
                        var buffer = new int[raw.Length / 4];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * 4);
                        var array = new double[buffer.Length];
                        for (int i = 0; i < array.Length; i++)
                        {
                            array[i] = buffer[i];
                        }
                        return array;
                    }
            }
        }

        /// <summary>
        /// Guards Parse: rejects null data, negative dimensions and data shorter than x*y elements
        /// of the given size. The product is computed as long so large dimensions cannot wrap, and
        /// longer data is accepted with its extra bytes ignored.
        /// </summary>
        private static void CheckSize(int x, int y, byte[] raw, int elementSize)
        {
            if (raw == null)
                throw new ArgumentNullException(nameof(raw));
            if (x < 0 || y < 0 || (long)x * y * elementSize > raw.Length)
                throw new ArgumentException("Block data is shorter than the declared dimensions.");
        }

        /// <summary>
        /// Fills an x by y grid in row-major order, so element k of raw goes to [k / y, k % y];
        /// with x 2 and y 3, the fourth element lands at [1, 0]. Each case checks the size first,
        /// then widens to double, and the double case returns the copied array itself.
        /// </summary>
        public static double[,] Parse(int x, int y, byte[] raw, DataType type)
        {
            switch (type)
            {
                case DataType.type_int64:
                    {
                        CheckSize(x, y, raw, 8);
                        var buffer = new long[x, y];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, x * y * 8);

                        var array = new double[x, y];

                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                                array[i, j] = buffer[i, j];
                        }

                        return array;
                    }
                case DataType.type_uint8:
                    {
                        CheckSize(x, y, raw, 1);
                        var buffer = new byte[x, y];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, x * y);

                        var array = new double[x, y];

                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                                array[i, j] = buffer[i, j];
                        }

                        return array;
                    }
                case DataType.type_int8:
                    {
                        CheckSize(x, y, raw, 1);
                        var buffer = new sbyte[x, y];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, x * y);

                        var array = new double[x, y];

                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                                array[i, j] = buffer[i, j];
                        }

                        return array;
                    }
                case DataType.type_int16:
                    {
                        CheckSize(x, y, raw, 2);
                        var buffer = new Int16[x, y];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, x * y * 2);

                        var array = new double[x, y];

                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                                array[i, j] = buffer[i, j];
                        }

                        return array;
                    }
                case DataType.type_double:
                    {
                        CheckSize(x, y, raw, 8);
                        var buffer = new double[x, y];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, x * y * 8);

                        return buffer;
                    }
                case DataType.type_float:
                    {
                        CheckSize(x, y, raw, 4);
                        var buffer = new float[x, y];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, x * y * 4);

                        var array = new double[x, y];

                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                                array[i, j] = buffer[i, j];
                        }

                        return array;
                    }
                default:
                    {
                        CheckSize(x, y, raw, 4);
                        var buffer = new int[x, y];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, x * y * 4);

                        var array = new double[x, y];

                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                                array[i, j] = buffer[i, j];
                        }

                        return array;
                    }
            }
        }

        /// <summary>
        /// Runs Parse on a thread-pool thread; its size and null exceptions surface when the task
        /// is awaited.
        /// </summary>
        public static async System.Threading.Tasks.Task<double[,]> ParseAsync(int x, int y, byte[] raw, DataType type)
        {
            return await System.Threading.Tasks.Task.Run(() => DatFileBlock.Parse(x, y, raw, type));
        }

        
    }
}
