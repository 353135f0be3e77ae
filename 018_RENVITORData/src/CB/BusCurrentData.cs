/*
 * Packs and unpacks one bus-current channel as a marshalled BusCurrentDataHead followed by Point
 * two-byte samples. ToArray writes the serialized head and then Point*2 bytes of PointData.
 * FromByteArray reverses that layout. It returns null when the input is null, shorter than a head,
 * or not exactly the head length plus Point*2 bytes. Neither method reads or writes PointValue.
 */
using System;
using System.Runtime.InteropServices;

namespace RENVITOR.Data.CB
{
    public class BusCurrentData
    {
        public BusCurrentDataHead DataHead
        {
            get;
            set;
        }
        public byte[] PointData
        {
            get;
            set;
        }
        public ushort[] PointValue
        {
            get;
            set;
        }

        public byte[] ToArray()
        {
            int dataHeadLength = Marshal.SizeOf(typeof(BusCurrentDataHead));
            // Point is unsigned and holds the number of two-byte samples, so 100 points means 200
            // bytes. PointData must hold at least that many bytes, or Array.Copy throws.
            int pointDataLength = (int)this.DataHead.Point * 2;

            byte[] data = new byte[dataHeadLength + pointDataLength];
            Array.Copy(BasicFounctions.Serialize(this.DataHead), data, dataHeadLength);
            Array.Copy(this.PointData, 0, data, dataHeadLength, pointDataLength);
            return data;
        }

        public static BusCurrentData FromByteArray(byte[] data)
        {
            int dataHeadLength = Marshal.SizeOf(typeof(BusCurrentDataHead));
            if (data == null || data.Length < dataHeadLength)
            {
                return null;
            }
            BusCurrentData coilData = new BusCurrentData();
            byte[] dataHead = new byte[dataHeadLength];
            Array.Copy(data, dataHead, dataHeadLength);
            coilData.DataHead = BasicFounctions.Deserialize<BusCurrentDataHead>(dataHead);
            // The length must match exactly, and extra trailing bytes are also rejected. With the
            // 20-byte head, Point = 100 accepts only a 220-byte input.
            if (data.Length != coilData.DataHead.Point * 2 + dataHeadLength)
            {
                return null;
            }
            coilData.PointData = new byte[(int)coilData.DataHead.Point * 2];
            // After the check above, data.Length minus the head length equals Point*2, so this
            // fills PointData exactly.
            Array.Copy(data, dataHeadLength, coilData.PointData, 0, data.Length - dataHeadLength);
            return coilData;
        }
    }
}
