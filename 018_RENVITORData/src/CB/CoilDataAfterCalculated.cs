/*
 * Turns a CoilData channel into scaled float samples and stores them in a compact byte layout.
 * ParseToCoilDataAfterCalculated reads each PointData byte pair as a signed 16-bit value in
 * machine byte order and computes Slope*value+Offset. ToArray writes a 4-byte PointCount followed
 * by the samples as raw floats. FromByteArray reads that layout back and rejects counts that are
 * negative or larger than the bytes present.
 */
using System;

namespace RENVITOR.Data.CB
{
    public class CoilDataAfterCalculated
    {
        public int PointCount
        {
            get;
            set;
        }
        //从波形转换后的数据
        public float[] Samples
        {
            get;
            set;
        }

        public static CoilDataAfterCalculated ParseToCoilDataAfterCalculated(CoilData coilData)
        {
            CoilDataAfterCalculated data = new CoilDataAfterCalculated();
            data.PointCount = coilData.DataHead.PointCount;
            data.Samples = new float[data.PointCount];
            for (int i = 0; i < data.PointCount; i++)
            {
                // PointData needs PointCount*2 bytes, which CoilData.FromByteArray and
                // MeasureData.Parse both ensure. For example, Slope 0.5, Offset 2 and a raw value
                // of -4 give 0.
                short value = BitConverter.ToInt16(new byte[] { coilData.PointData[i * 2], coilData.PointData[i * 2 + 1] }, 0);
                data.Samples[i] = coilData.DataHead.Slope * value + coilData.DataHead.Offset;
            }
            return data;
        }
        public byte[] ToArray()
        {
            // A 4-byte count plus 4 bytes per float, so 3 points give 16 bytes.
            int length = 4 + (this.PointCount * 4);
            byte[] data = new byte[length];
            Array.Copy(BasicFounctions.Serialize(this.PointCount), data, 4);
            Buffer.BlockCopy(this.Samples, 0, data, 4, length - 4);
            return data;
        }

        public static CoilDataAfterCalculated FromByteArray(byte[] data)
        {
            CoilDataAfterCalculated dat = new CoilDataAfterCalculated();
            byte[] bytes = new byte[4];
            Array.Copy(data, bytes, 4);
            dat.PointCount = BitConverter.ToInt32(bytes, 0);
            // Extra trailing bytes are tolerated. An input shorter than 4 bytes already makes the
            // Array.Copy above throw.
            if (dat.PointCount < 0 || dat.PointCount > (data.Length - 4) / 4)
            {
                throw new ArgumentException("Point count exceeds data length.", nameof(data));
            }
            dat.Samples = new float[dat.PointCount];
            Buffer.BlockCopy(data, 4, dat.Samples, 0, dat.PointCount * 4);
            return dat;
        }
    }
}
