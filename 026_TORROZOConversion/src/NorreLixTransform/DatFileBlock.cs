/*
 * Holds one block's pattern type, header and raw bytes, and converts raw byte buffers of a chosen
 * element type into arrays of double. ParseArray turns a whole buffer into a flat array. Parse
 * fills an x-by-y grid after CheckDimensions confirms the buffer holds enough whole elements, and
 * ParseAsync runs Parse on the thread pool. Buffer.BlockCopy reads every element type in native
 * byte order, and the values are then widened to double. Any DataType not listed is read as a
 * 32-bit int.
 */
using System;
using System.Threading.Tasks;

namespace TORROZO.Conversion.NorreLixTransform
{
    /// <summary>
    /// Pairs a block's raw bytes with its pattern type and header, and offers static helpers that
    /// decode such bytes without needing an instance.
    /// </summary>
    public class DatFileBlock
    {
        public PatternType Type { get; set; }
        public object Header { get; set; }
        public byte[] Data { get; set; }
        /// <summary>
        /// A null buffer returns an empty array instead of throwing. The element count is
        /// raw.Length divided by the element size, so 20 bytes read as type_int64 give 2 values and
        /// the last 4 bytes are ignored.
        /// </summary>
        public static double[] ParseArray(byte[] raw, DataType type)
        {
            if (raw == null) return new double[0];
            switch (type)
            {
                case DataType.type_int64:
                    {
                        var buffer = new long[(raw.Length / sizeof(long))];
                        // BlockCopy copies whole elements only, so trailing bytes of a length
                        // that is not a multiple of the element size are left out. Bytes are taken
                        // in the machine's native byte order.
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * sizeof(long));
                        // Each element is widened to double one by one. Int64 values larger in
                        // magnitude than 2^53 can lose precision in this conversion.
                        var ret = new double[buffer.Length];
                        for (var i = 0; i < ret.Length; i++)
                        {
                            ret[i] = buffer[i];
                        }
                        return ret;
                    }
                case DataType.type_uint8:
                    {
                        // Bytes already are the element type, so no BlockCopy is needed. Each byte
                        // becomes one value from 0 to 255.
                        var buffer = new double[raw.Length];
                        for (var i = 0; i < buffer.Length; i++)
                        {
                            buffer[i] = raw[i];
                        }
                        return buffer;
                    }
                case DataType.type_int8:
                    {
                        var buffer = new sbyte[(raw.Length / sizeof(sbyte))];
                        // Copying raw.Length bytes reinterprets each byte as signed two's
                        // complement, so a byte of 255 becomes -1 and 127 stays 127.
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, raw.Length);
                        var ret = new double[buffer.Length];
                        for (var i = 0; i < ret.Length; i++)
                        {
                            ret[i] = buffer[i];
                        }
                        return ret;
                    }
                case DataType.type_int16:
                    {
                        var buffer = new short[(raw.Length / sizeof(short))];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * sizeof(short));
                        var ret = new double[buffer.Length];
                        for (var i = 0; i < ret.Length; i++)
                        {
                            ret[i] = buffer[i];
                        }
                        return ret;
                    }
                case DataType.type_double:
                    {
                        var buffer = new double[(raw.Length / sizeof(double))];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * sizeof(double));
                        var ret = new double[buffer.Length];
                        for (var i = 0; i < ret.Length; i++)
                        {
                            ret[i] = buffer[i];
                        }
                        return ret;
                    }
                case DataType.type_float:
                    {
                        var buffer = new float[(raw.Length / sizeof(float))];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * sizeof(float));
                        var ret = new double[buffer.Length];
                        for (var i = 0; i < ret.Length; i++)
                        {
                            ret[i] = buffer[i];
                        }
                        return ret;
                    }
                default:
                    {
                        // Fallback for every DataType without its own case: the buffer is treated
                        // as 32-bit signed integers, 4 bytes each.
                        var buffer = new int[(raw.Length / sizeof(int))];
                        System.Buffer.BlockCopy(raw, 0, buffer, 0, buffer.Length * sizeof(int));
                        var ret = new double[buffer.Length];
                        for (var i = 0; i < ret.Length; i++)
                        {
                            ret[i] = buffer[i];
                        }
                        return ret;
                    }
            }
        }
        /// <summary>
        /// Unlike ParseArray, a null buffer throws here through CheckDimensions. BlockCopy fills
        /// the grid in row-major order, so element [i, j] comes from element offset i*y + j. For
        /// example, with x=2, y=3 and type_int16, [1, 0] is read from bytes 6 and 7. Bytes past the
        /// first x*y elements are ignored.
        /// </summary>
        public static double[,] Parse(int x, int y, byte[] raw, DataType type)
        {
            switch (type)
            {
                case DataType.type_int64:
                    {
                        // The check runs before the grid is allocated, so bad dimensions raise an
                        // ArgumentException instead of an allocation or BlockCopy failure.
                        CheckDimensions(x, y, raw, sizeof(long));
                        var data = new long[x, y];
                        System.Buffer.BlockCopy(raw, 0, data, 0, x * y * sizeof(long));
                        var result = new double[x, y];
                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                            {
                                result[i, j] = data[i, j];
                            }
                        }
                        return result;
                    }
                case DataType.type_uint8:
                    {
                        CheckDimensions(x, y, raw, sizeof(byte));
                        var data = new byte[x, y];
                        System.Buffer.BlockCopy(raw, 0, data, 0, x * y * sizeof(byte));
                        var result = new double[x, y];
                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                            {
                                result[i, j] = data[i, j];
                            }
                        }
                        return result;
                    }
                case DataType.type_int8:
                    {
                        CheckDimensions(x, y, raw, sizeof(sbyte));
                        var data = new sbyte[x, y];
                        // sbyte is one byte, so x*y is already the byte count.
                        System.Buffer.BlockCopy(raw, 0, data, 0, x * y);
                        var result = new double[x, y];
                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                            {
                                result[i, j] = data[i, j];
                            }
                        }
                        return result;
                    }
                case DataType.type_int16:
                    {
                        CheckDimensions(x, y, raw, sizeof(short));
                        var data = new short[x, y];
                        System.Buffer.BlockCopy(raw, 0, data, 0, x * y * sizeof(short));
                        var result = new double[x, y];
                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                            {
                                result[i, j] = data[i, j];
                            }
                        }
                        return result;
                    }
                case DataType.type_double:
                    {
                        CheckDimensions(x, y, raw, sizeof(double));
                        // The target grid is already double, so the copied array is returned as is
                        // with no per-element loop.
                        var data = new double[x, y];
                        System.Buffer.BlockCopy(raw, 0, data, 0, x * y * sizeof(double));
                        return data;
                    }
                case DataType.type_float:
                    {
                        CheckDimensions(x, y, raw, sizeof(float));
                        var data = new float[x, y];
                        System.Buffer.BlockCopy(raw, 0, data, 0, x * y * sizeof(float));
                        var result = new double[x, y];
                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                            {
                                result[i, j] = data[i, j];
                            }
                        }
                        return result;
                    }
                default:
                    {
                        // Same 32-bit int fallback as in ParseArray, used for any unlisted
                        // DataType.
                        CheckDimensions(x, y, raw, sizeof(int));
                        var data = new int[x, y];
                        System.Buffer.BlockCopy(raw, 0, data, 0, x * y * sizeof(int));
                        var result = new double[x, y];
                        for (int i = 0; i < x; i++)
                        {
                            for (int j = 0; j < y; j++)
                            {
                                result[i, j] = data[i, j];
                            }
                        }
                        return result;
                    }
            }
        }
        /// <summary>
        /// Casting x to long makes the product 64-bit. Without it, 50000*50000 would overflow int
        /// and could slip past the check. The right side counts whole elements only. With 10 bytes
        /// and an element size of 4 there are 2 elements, so x=1, y=2 passes and x=1, y=3 throws.
        /// Zero dimensions pass and yield an empty grid. Negative dimensions are rejected here
        /// before they could reach the array constructor.
        /// </summary>
        private static void CheckDimensions(int x, int y, byte[] raw, int elementSize)
        {
            if (raw == null) throw new ArgumentNullException(nameof(raw));
            if (x < 0 || y < 0 || (long)x * y > raw.Length / elementSize)
                throw new ArgumentException("Grid dimensions do not match the data length.", nameof(raw));
        }
        /// <summary>
        /// Parse runs on a thread-pool thread so that converting large grids does not block the
        /// caller. Argument exceptions from CheckDimensions are raised when the returned task is
        /// awaited, not when the method is called.
        /// </summary>
        public static async Task<double[,]> ParseAsync(int x, int y, byte[] raw, DataType type)
        {
            return await Task.Run(() => Parse(x, y, raw, type));
        }
    }
}
