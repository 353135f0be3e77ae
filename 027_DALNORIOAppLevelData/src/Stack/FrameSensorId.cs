using System;

namespace DALNORIO.AppLevel.Data.Stack
{
    /// <summary>
    /// The sensor id as a data frame carries it: 8 bytes, least significant first.
    /// </summary>
    public struct FrameSensorId
    {
        public const int Size = 8;

        private readonly byte[] _bytes;

        public FrameSensorId(byte[] data, int offset)
        {
            _bytes = new byte[Size];
            Buffer.BlockCopy(data, offset, _bytes, 0, Size);
        }

        /// <summary>
        /// The bytes as carried; SensorId.FromArrayInversed turns them into the sensor's id.
        /// </summary>
        public byte[] Convert()
        {
            return (byte[])_bytes.Clone();
        }
    }
}
