/*
 * Turns a raw BusCurrentData into scaled float samples and defines a flat byte format for the
 * result. ParseToCoilDataAfterCalculated copies RMS, frequency and point count from the head. It
 * then reads each PointData byte pair as a signed 16-bit value and computes Slope*value+Offset.
 * ToArray writes RMS, Freqency and PointCount as three 4-byte fields followed by the raw float
 * samples, and FromByteArray reads that same layout back.
 */
using System;

namespace RENVITOR.Data.CB
{
    public class BusCurrentDataAfterCalculated
    {
        public float RMS
        {
            get;
            set;
        }
        public float Freqency
        {
            get;
            set;
        }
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

        public static BusCurrentDataAfterCalculated ParseToCoilDataAfterCalculated(BusCurrentData busData)
        {
            BusCurrentDataAfterCalculated data = new BusCurrentDataAfterCalculated();
            // Point is unsigned; a value above int.MaxValue turns negative here, and the array
            // allocation below then throws.
            data.PointCount = (int)busData.DataHead.Point;
            data.RMS = busData.DataHead.RMS;
            data.Freqency = busData.DataHead.Freq;
            data.Samples = new float[data.PointCount];
            for (int i = 0; i < data.PointCount; i++)
            {
                // The two bytes are decoded in machine byte order. For example, Slope 0.01, Offset
                // -1 and a raw value of 500 give 4.0. PointData must hold PointCount*2 bytes.
                short value = BitConverter.ToInt16(new byte[] { busData.PointData[i * 2], busData.PointData[i * 2 + 1] }, 0);
                data.Samples[i] = busData.DataHead.Slope * value + busData.DataHead.Offset;
            }
            return data;
        }
        public byte[] ToArray()
        {
            // A 12-byte prefix plus 4 bytes per float, so 10 points give 52 bytes. Samples must
            // have at least PointCount elements, or BlockCopy throws.
            int length = 4 +4+4+ (this.PointCount * 4);
            byte[] data = new byte[length];
            Array.Copy(BasicFounctions.Serialize(this.RMS), data, 4);
            Array.Copy(BasicFounctions.Serialize(this.Freqency),0, data, 4, 4);
            Array.Copy(BasicFounctions.Serialize(this.PointCount), 0, data, 8, 4);
            Buffer.BlockCopy(this.Samples, 0, data, 12, length - 12);
            return data;
        }

        public static BusCurrentDataAfterCalculated FromByteArray(byte[] data)
        {
            BusCurrentDataAfterCalculated dat = new BusCurrentDataAfterCalculated();
            byte[] bytes = new byte[4];
            Array.Copy(data, bytes, 4);
            dat.RMS = BitConverter.ToSingle(bytes, 0);
            Array.Copy(data, 4, bytes,0, 4);
            dat.Freqency = BitConverter.ToSingle(bytes, 0);
            Array.Copy(data, 8, bytes, 0, 4);
            dat.PointCount = BitConverter.ToInt32(bytes, 0);
            // Rejects negative counts and counts that would read past the end, while trailing
            // extra bytes are ignored. A 52-byte input allows up to 10 points. An input under 12
            // bytes already throws at the Array.Copy calls above.
            if (dat.PointCount < 0 || dat.PointCount > (data.Length - 12) / 4)
            {
                throw new ArgumentException("Point count exceeds data length.", nameof(data));
            }
            dat.Samples = new float[dat.PointCount];
            Buffer.BlockCopy(data, 12, dat.Samples, 0, dat.PointCount * 4);
            return dat;
        }
    }
}
