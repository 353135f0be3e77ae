using System;
using System.Linq;

namespace DALNORIO.AppLevel.Data.Stack
{
    /// <summary>
    /// Sensor identifier bytes, most significant first; ToString gives them as upper-case hex.
    /// </summary>
    public class SensorId
    {
        private readonly byte[] _bytes;

        private SensorId(byte[] bytes)
        {
            _bytes = bytes;
        }

        /// <summary>
        /// From bytes sent least significant first.
        /// </summary>
        public static SensorId FromArrayInversed(byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            return new SensorId(bytes.Reverse().ToArray());
        }

        public override string ToString()
        {
            return BitConverter.ToString(_bytes).Replace("-", "");
        }
    }
}
