/*
 * Metadata of one PRPD frame: channel, native measurement type, mains frequency, temperature,
 * humidity, gain, and its M by P size.
 */
using DALNORIO.Data.Common;

namespace DALNORIO.Data.Stack
{
    /// <summary>
    /// Header of one PRPD frame: M phase zones by P periods.
    /// </summary>
    public struct MainHeader
    {
        public ushort FrameID;
        public ushort ChannelNumber;
        public enMeasurementType NativeDataType;
        public float Frequency;
        public float Temperature;
        public float Humidity;
        public sbyte Gain;
        public ushort M;
        public ushort P;

        public static MainHeader Create()
        {
            // Create sets 50 Hz, gain 1, and NaN temperature and humidity so missing readings are
            // not taken as 0; FrameID, ChannelNumber, M and P stay 0.
            return new MainHeader
            {
                NativeDataType = enMeasurementType.None,
                Frequency = 50,
                Temperature = float.NaN,
                Humidity = float.NaN,
                Gain = 1,
            };
        }
    }
}
