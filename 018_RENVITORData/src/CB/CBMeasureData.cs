/*
 * Parses one measurement packet into a MeasureData object and defines the fixed-layout structs it
 * contains. Parse reads a MeasureDataHead and then moves a single cursor through optional sections
 * in a fixed order. The order is energy-motor U then I, closing coil U then I, opening coil U then
 * I, bus current A, B, C, then the stroke, SF6 and environment blocks. A section is present only
 * when its enable byte is nonzero, so this order must match how the packet was built. Each
 * waveform section is a head whose count gives the number of two-byte points that directly follow
 * it.
 */
using System;
using System.Runtime.InteropServices;

namespace RENVITOR.Data.CB
{
    /// <summary>
    /// Waveform properties stay null when their section is disabled. The struct-typed properties
    /// StrokeData, SF6Data and EnvironmentData instead keep all-zero defaults.
    /// </summary>
    public class MeasureData
    {
        public MeasureDataHead DataHead
        {
            get;
            set;
        }

        public CoilData EnergyMotorU
        {
            get;
            set;
        }

        public CoilData EnergyMotorI
        {
            get;
            set;
        }
        public CoilData ClosingCoilU
        {
            get;
            set;
        }

        public CoilData ClosingCoilI
        {
            get;
            set;
        }
        public CoilData OpeningCoilU
        {
            get;
            set;
        }

        public CoilData OpeningCoilI
        {
            get;
            set;
        }
        public BusCurrentData BusCurrentA
        {
            get;
            set;
        }
        public BusCurrentData BusCurrentB
        {
            get;
            set;
        }
        public BusCurrentData BusCurrentC
        {
            get;
            set;
        }
        public StrokeData StrokeData
        {
            get;
            set;
        }
        public SF6Data SF6Data
        {
            get;
            set;
        }
        public EnvironmentData EnvironmentData
        {
            get;
            set;
        }

        /// <summary>
        /// Sections sit back to back with no padding or length prefix, so pos after each step is
        /// where the next section starts. Bytes after the last enabled section are ignored. A
        /// packet too short for the head or for a fixed block makes Array.Copy throw
        /// ArgumentException.
        /// </summary>
        public static MeasureData Parse(byte[] data)
        {
            MeasureData result = new MeasureData();
            int pos = 0;
            // With sequential layout, MeasureDataHead marshals to 24 bytes: two floats, eight
            // enable/type bytes, a uint, bIn and three reserved bytes.
            byte[] temp = new byte[Marshal.SizeOf(typeof(MeasureDataHead))];
            Array.Copy(data, temp, temp.Length);
            result.DataHead = (MeasureDataHead)BasicFounctions.Deserialize(temp, typeof(MeasureDataHead));
            pos += temp.Length;
            // Any nonzero byte enables the section. The voltage channel is always read before the
            // current channel.
            if (result.DataHead.EnergyMotorEnable > 0)
            {
                result.EnergyMotorU = new CoilData();
                temp = new byte[Marshal.SizeOf(typeof(CoilDataHead))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.EnergyMotorU.DataHead = (CoilDataHead)BasicFounctions.Deserialize(temp, typeof(CoilDataHead));
                pos += temp.Length;
                // The check runs before allocating. The long cast stops PointCount*2 from
                // overflowing int, and a negative or oversized count throws ArgumentException
                // instead of allocating. For example, at pos 36 in a 236-byte packet, up to 200
                // bytes (100 points) are allowed.
                CheckPointData(data, pos, (long)result.EnergyMotorU.DataHead.PointCount * 2);
                result.EnergyMotorU.PointData = new byte[result.EnergyMotorU.DataHead.PointCount * 2];
                Array.Copy(data, pos, result.EnergyMotorU.PointData, 0, result.EnergyMotorU.DataHead.PointCount * 2);
                // Advancing past the point bytes puts pos at the next channel's head.
                pos += result.EnergyMotorU.PointData.Length;

                result.EnergyMotorI = new CoilData();
                temp = new byte[Marshal.SizeOf(typeof(CoilDataHead))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.EnergyMotorI.DataHead = (CoilDataHead)BasicFounctions.Deserialize(temp, typeof(CoilDataHead));
                pos += temp.Length;
                CheckPointData(data, pos, (long)result.EnergyMotorI.DataHead.PointCount * 2);
                result.EnergyMotorI.PointData = new byte[result.EnergyMotorI.DataHead.PointCount * 2];
                Array.Copy(data, pos, result.EnergyMotorI.PointData, 0, result.EnergyMotorI.DataHead.PointCount * 2);
                pos += result.EnergyMotorI.PointData.Length;
            }

            // Closing-coil sections are read before opening-coil sections, so a sender must emit
            // them in that order.
            if (result.DataHead.ClosingCoilEnable > 0)
            {
                result.ClosingCoilU = new CoilData();
                temp = new byte[Marshal.SizeOf(typeof(CoilDataHead))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.ClosingCoilU.DataHead = (CoilDataHead)BasicFounctions.Deserialize(temp, typeof(CoilDataHead));
                pos += temp.Length;
                CheckPointData(data, pos, (long)result.ClosingCoilU.DataHead.PointCount * 2);
                result.ClosingCoilU.PointData = new byte[result.ClosingCoilU.DataHead.PointCount * 2];
                Array.Copy(data, pos, result.ClosingCoilU.PointData, 0, result.ClosingCoilU.DataHead.PointCount * 2);
                pos += result.ClosingCoilU.PointData.Length;

                result.ClosingCoilI = new CoilData();
                temp = new byte[Marshal.SizeOf(typeof(CoilDataHead))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.ClosingCoilI.DataHead = (CoilDataHead)BasicFounctions.Deserialize(temp, typeof(CoilDataHead));
                pos += temp.Length;
                CheckPointData(data, pos, (long)result.ClosingCoilI.DataHead.PointCount * 2);
                result.ClosingCoilI.PointData = new byte[result.ClosingCoilI.DataHead.PointCount * 2];
                Array.Copy(data, pos, result.ClosingCoilI.PointData, 0, result.ClosingCoilI.DataHead.PointCount * 2);
                pos += result.ClosingCoilI.PointData.Length;
            }

            if (result.DataHead.OpeningCoilEnable > 0)
            {
                result.OpeningCoilU = new CoilData();
                temp = new byte[Marshal.SizeOf(typeof(CoilDataHead))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.OpeningCoilU.DataHead = (CoilDataHead)BasicFounctions.Deserialize(temp, typeof(CoilDataHead));
                pos += temp.Length;
                CheckPointData(data, pos, (long)result.OpeningCoilU.DataHead.PointCount * 2);
                result.OpeningCoilU.PointData = new byte[result.OpeningCoilU.DataHead.PointCount * 2];
                Array.Copy(data, pos, result.OpeningCoilU.PointData, 0, result.OpeningCoilU.DataHead.PointCount * 2);
                pos += result.OpeningCoilU.PointData.Length;

                result.OpeningCoilI = new CoilData();
                temp = new byte[Marshal.SizeOf(typeof(CoilDataHead))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.OpeningCoilI.DataHead = (CoilDataHead)BasicFounctions.Deserialize(temp, typeof(CoilDataHead));
                pos += temp.Length;
                CheckPointData(data, pos, (long)result.OpeningCoilI.DataHead.PointCount * 2);
                result.OpeningCoilI.PointData = new byte[result.OpeningCoilI.DataHead.PointCount * 2];
                Array.Copy(data, pos, result.OpeningCoilI.PointData, 0, result.OpeningCoilI.DataHead.PointCount * 2);
                pos += result.OpeningCoilI.PointData.Length;
            }

            // The three bus phases share one enable byte and are read A, B, C. Each has a
            // BusCurrentDataHead whose unsigned Point field gives its sample count.
            if (result.DataHead.BusCurrentEnable > 0)
            {
                result.BusCurrentA = new BusCurrentData();
                temp = new byte[Marshal.SizeOf(typeof(BusCurrentDataHead))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.BusCurrentA.DataHead = (BusCurrentDataHead)BasicFounctions.Deserialize(temp, typeof(BusCurrentDataHead));
                pos += temp.Length;
                CheckPointData(data, pos, (long)result.BusCurrentA.DataHead.Point * 2);
                result.BusCurrentA.PointData = new byte[result.BusCurrentA.DataHead.Point * 2];
                Array.Copy(data, pos, result.BusCurrentA.PointData, 0, result.BusCurrentA.DataHead.Point * 2);
                pos += result.BusCurrentA.PointData.Length;

                result.BusCurrentB = new BusCurrentData();
                temp = new byte[Marshal.SizeOf(typeof(BusCurrentDataHead))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.BusCurrentB.DataHead = (BusCurrentDataHead)BasicFounctions.Deserialize(temp, typeof(BusCurrentDataHead));
                pos += temp.Length;
                CheckPointData(data, pos, (long)result.BusCurrentB.DataHead.Point * 2);
                result.BusCurrentB.PointData = new byte[result.BusCurrentB.DataHead.Point * 2];
                Array.Copy(data, pos, result.BusCurrentB.PointData, 0, result.BusCurrentB.DataHead.Point * 2);
                pos += result.BusCurrentB.PointData.Length;

                result.BusCurrentC = new BusCurrentData();
                temp = new byte[Marshal.SizeOf(typeof(BusCurrentDataHead))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.BusCurrentC.DataHead = (BusCurrentDataHead)BasicFounctions.Deserialize(temp, typeof(BusCurrentDataHead));
                pos += temp.Length;
                CheckPointData(data, pos, (long)result.BusCurrentC.DataHead.Point * 2);
                result.BusCurrentC.PointData = new byte[result.BusCurrentC.DataHead.Point * 2];
                Array.Copy(data, pos, result.BusCurrentC.PointData, 0, result.BusCurrentC.DataHead.Point * 2);
                pos += result.BusCurrentC.PointData.Length;
            }

            // The stroke, SF6 and environment blocks are fixed-size structs with no count field,
            // so each is deserialized directly from the next Marshal.SizeOf bytes.
            if (result.DataHead.StrokeEnable > 0)
            {
                temp = new byte[Marshal.SizeOf(typeof(StrokeData))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.StrokeData = (StrokeData)BasicFounctions.Deserialize(temp, typeof(StrokeData));
                pos += temp.Length;
            }
            if (result.DataHead.SF6Enable > 0)
            {
                temp = new byte[Marshal.SizeOf(typeof(SF6Data))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.SF6Data = (SF6Data)BasicFounctions.Deserialize(temp, typeof(SF6Data));
                pos += temp.Length;
            }
            if (result.DataHead.THEnable > 0)
            {
                temp = new byte[Marshal.SizeOf(typeof(EnvironmentData))];
                Array.Copy(data, pos, temp, 0, temp.Length);
                result.EnvironmentData = (EnvironmentData)BasicFounctions.Deserialize(temp, typeof(EnvironmentData));
                pos += temp.Length;
            }
            return result;
        }

        /// <summary>
        /// Throws when the requested length is negative or exceeds the bytes left after pos. Taking
        /// a long lets callers pass count*2 without int overflow.
        /// </summary>
        private static void CheckPointData(byte[] data, int pos, long length)
        {
            if (length < 0 || length > data.Length - pos)
            {
                throw new ArgumentException("Point data exceeds packet length.", nameof(data));
            }
        }
    }

    /// <summary>
    /// Holds one coil waveform channel and round-trips it as a CoilDataHead followed by PointCount
    /// two-byte samples, in the same way BusCurrentData does.
    /// </summary>
    public class CoilData
    {
        public CoilDataHead DataHead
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
            int dataHeadLength = Marshal.SizeOf(typeof(CoilDataHead));
            // ToArray throws if PointData holds fewer than PointCount*2 bytes.
            int pointDataLength = this.DataHead.PointCount * 2;            

            byte[] data = new byte[dataHeadLength + pointDataLength];
            Array.Copy(BasicFounctions.Serialize(this.DataHead), data, dataHeadLength);
            Array.Copy(this.PointData, 0, data, dataHeadLength, pointDataLength);
            return data;
        }

        public static CoilData FromByteArray(byte[] data)
        {
            int dataHeadLength = Marshal.SizeOf(typeof(CoilDataHead));
            if (data == null || data.Length < dataHeadLength)
            {
                return null;
            }
            CoilData coilData = new CoilData();
            byte[] dataHead = new byte[dataHeadLength];
            Array.Copy(data, dataHead, dataHeadLength);
            coilData.DataHead = BasicFounctions.Deserialize<CoilDataHead>(dataHead);
            // A negative PointCount can never match, because the input already holds a full head,
            // so it yields null like any other length mismatch.
            if (data.Length != coilData.DataHead.PointCount * 2 + dataHeadLength)
            {
                return null;
            }
            coilData.PointData = new byte[coilData.DataHead.PointCount * 2];
            Array.Copy(data, dataHeadLength, coilData.PointData, 0, data.Length - dataHeadLength);
            return coilData;
        }
    }

    /// <summary>
    /// Five 4-byte fields marshalled in declared order, 20 bytes in all. Point counts the two-byte
    /// samples, and Slope and Offset scale them in BusCurrentDataAfterCalculated.
    /// </summary>
    public struct BusCurrentDataHead
    {
        public float RMS;
        public float Freq;
        public float Slope;
        public float Offset;
        public uint Point;
    }

    /// <summary>
    /// A 12-byte head. PointCount counts the two-byte samples, and Slope and Offset scale them in
    /// CoilDataAfterCalculated.
    /// </summary>
    public struct CoilDataHead
    {
        public float Slope;
        public float Offset;
        public int PointCount;
    }

    /// <summary>
    /// Parse does not use this enum. Its values list opening coil before closing coil, which is the
    /// reverse of the order in which Parse reads those sections.
    /// </summary>
    public enum MeasureOrder
    {
        NoDefine = 0,
        EnergyMotorU = 0x01,
        OpeningCoilU = 0x02,
        ClosingCoilU = 0x03,
        EnergyMotorI = 0x04,
        OpeningCoilI = 0x05,
        ClosingCoilI = 0x06,
        BusI_A = 0x07,
        BusI_B = 0x08,
        BusI_C = 0x09,
    }

    /// <summary>
    /// A 16-byte block that Parse reads only when SF6Enable is nonzero.
    /// </summary>
    public struct SF6Data
    {
        public float SF6;
        public float SF6A;
        public float SF6B;
        public float SF6C;
    }

    /// <summary>
    /// A 16-byte block that Parse reads only when StrokeEnable is nonzero.
    /// </summary>
    public struct StrokeData
    {
        public float Stroke;
        public float StrokeA;
        public float StrokeB;
        public float StrokeC;
    }

    /// <summary>
    /// An 8-byte block that Parse reads only when THEnable is nonzero.
    /// </summary>
    public struct EnvironmentData
    {
        public float Temperature;
        public float Humidity;
    }

    /// <summary>
    /// Starts every packet. The seven enable bytes decide which sections follow, while Parse does
    /// not read SampleFreq, BoardTemp, DataType, Time or bIn. The ByValArray attribute marshals
    /// Reserverd as three inline bytes, which bring the head to 24 bytes.
    /// </summary>
    public struct MeasureDataHead
    {
        public float SampleFreq;
        public float BoardTemp;
        public byte EnergyMotorEnable;
        public byte ClosingCoilEnable;
        public byte OpeningCoilEnable;
        public byte BusCurrentEnable;
        public byte StrokeEnable;
        public byte SF6Enable;
        public byte THEnable;
        public byte DataType;
        public uint Time;
        public byte bIn;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Reserverd;
    }
}
