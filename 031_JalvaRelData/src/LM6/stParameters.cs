using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JalvaRel.Data.LM6
{
    /// <summary>
    /// Header of a TDMM6LOC (LM6) acoustic dataset, the layout this library gives it (little-endian, packed): sampling
    /// rate (Hz), mains frequency (Hz), enabled channels (bit n: channel n), mV per count, the mains phase at the
    /// record start (degrees), then for locating the source the speed of sound (m/s, 0: no location), the object's size
    /// LX, LY, LZ (m) and X, Y, Z (m) of the four sensors.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stParameters
    {
        public const int SensorCount = 4;

        public uint SamplingRate;
        public float Frequency;
        public byte ChannelMask;
        public float AmplitudeScale;
        public float PhaseOffset;
        public float SpeedOfSound;
        public float LX;
        public float LY;
        public float LZ;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SensorCount * 3)]
        public float[] Sensors;

        /// <summary>
        /// The channels of the cycles (see AcousticCycles), with the location data when the header has it.
        /// </summary>
        public AcousticDevice GetData(IEnumerable<Tuple<int, byte[]>> cycles)
        {
            var device = AcousticCycles.Decode(cycles, SamplingRate, Frequency, PhaseOffset, ChannelMask, AmplitudeScale);
            if (SpeedOfSound > 0 && Sensors != null)
            {
                device.LocationInfo = new LocationData { LX = LX, LY = LY, LZ = LZ, SpeedOfSound = SpeedOfSound };
                for (int i = 0; i < SensorCount; i++)
                    device.LocationInfo.Sensors[i] = new SensorPoint(Sensors[3 * i], Sensors[3 * i + 1], Sensors[3 * i + 2]);
            }
            return device;
        }
    }
}
