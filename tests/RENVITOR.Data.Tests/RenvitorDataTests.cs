/*
 * Round-trips device data through its byte form, both plain and zlib-compressed. It also decodes a
 * hand-built circuit-breaker packet section by section, and checks the velocity RMS derived from
 * an acceleration waveform. Sample and AssertSample build and check the shared value that both
 * parse paths must return.
 */
using System;
using System.IO;
using System.Linq;
using RENVITOR.Data;
using RENVITOR.Data.CB;
using RENVITOR.Data.Dataset;
using RENVITOR.Data.Processing;
using Xunit;

namespace RENVITOR.Data.Tests
{
    public class RenvitorDataTests
    {
        /// <summary>
        /// Builds two channels: channel 3 through GetOrCreate, then channel 0 through UpdateDouble,
        /// which adds it on demand.
        /// </summary>
        static DeviceData Sample()
        {
            var data = new DeviceData { TimeUtc = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc) };
            var ch = data.GetOrCreate(3);
            ch.AddFloat("U", 1.5f);
            ch.AddShort("S", -7);
            ch.AddFloatArray("Wave", new[] { 1f, 2f, 3f });
            data.UpdateDouble(0, "T", 21.25);
            return data;
        }

        static void AssertSample(DeviceData back)
        {
            Assert.Equal(new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc), back.TimeUtc);
            // Channels come back in the order they were added, 3 before 0, not sorted by number.
            Assert.Equal(new ushort[] { 3, 0 }, back.Channels.Keys.ToArray());
            Assert.Equal(1.5, back.Channels[3].Parameters["U"].GetDouble());
            // The short value −7 is read back through the same GetDouble as the floats.
            Assert.Equal(-7, back.Channels[3].Parameters["S"].GetDouble());
            Assert.Equal(DeviceDataType.FloatArray, back.Channels[3].Parameters["Wave"].Type);
            // The three floats are kept as raw bytes, four per value.
            Assert.Equal(12, back.Channels[3].Parameters["Wave"].Data.Length);
            Assert.Equal(21.25, back.Channels[0].Parameters["T"].GetDouble());
        }

        [Fact]
        public void DeviceDataSurvivesSaveAndParsePlainAndCompressed()
        {
            var bytes = Sample().ToByteArray();
            AssertSample(DeviceData.Parse(bytes));

            var compressed = Ionic.Zlib.ZlibStream.CompressBuffer(bytes);
            AssertSample(DeviceData.ParseCompressed(compressed));
        }

        /// <summary>
        /// Serializes a struct to its raw bytes, so a packet can be assembled by hand from its
        /// headers.
        /// </summary>
        static byte[] Bytes<T>(T value) where T : struct => BasicFounctions.Serialize(value);

        [Fact]
        public void CircuitBreakerPacketDecodesItsEnabledSections()
        {
            // Only the opening coil and SF6 sections are enabled, so every other section must
            // parse as null.
            var head = new MeasureDataHead { SampleFreq = 10000, OpeningCoilEnable = 1, SF6Enable = 1, Reserverd = new byte[3] };
            var coilU = new CoilDataHead { Slope = 0.01f, Offset = 1, PointCount = 2 };
            var coilI = new CoilDataHead { Slope = 1, PointCount = 1 };
            // Layout: head, opening-coil voltage header with two 2-byte points, opening-coil
            // current header with one 2-byte point, then the SF6 record, each sized to match its
            // point count.
            var packet = Bytes(head)
                .Concat(Bytes(coilU)).Concat(new byte[] { 200, 0, 100, 0 })
                .Concat(Bytes(coilI)).Concat(new byte[] { 5, 0 })
                .Concat(Bytes(new SF6Data { SF6 = 0.6f })).ToArray();

            var data = MeasureData.Parse(packet);
            Assert.Equal(10000f, data.DataHead.SampleFreq);
            Assert.Null(data.ClosingCoilU);
            Assert.Equal(new byte[] { 200, 0, 100, 0 }, data.OpeningCoilU.PointData);
            Assert.Equal(0.01f, data.OpeningCoilU.DataHead.Slope);
            Assert.Equal(new byte[] { 5, 0 }, data.OpeningCoilI.PointData);
            Assert.Equal(0.6f, data.SF6Data.SF6);
            Assert.Null(data.BusCurrentA);

            // A point count past the end of the packet is refused.
            Assert.Throws<ArgumentException>(() => MeasureData.Parse(packet.Take(packet.Length - 20).ToArray()));
        }

        [Fact]
        public void VelocityRmsOfASineMatchesItsAmplitudeAndFrequency()
        {
            // 10 m/s² at 100 Hz: velocity peak 10/(2π·100) m/s = 15.92 mm/s, RMS 11.25 mm/s.
            const double rate = 25600, f = 100, a = 10;
            // 4096 samples at 25600 Hz span 0.16 s, which is exactly 16 whole cycles of 100 Hz.
            var samples = Enumerable.Range(0, 4096).Select(i => (float)(a * Math.Sin(2 * Math.PI * f * i / rate))).ToArray();
            var wave = new BaseWaveform { SamplingRate = rate, Samples = samples };

            // The factor 1000 turns m/s into mm/s, and the last argument compares to two decimal
            // places.
            Assert.Equal(a * 1000 / (2 * Math.PI * f) / Math.Sqrt(2), FftVelocityCalculator.CalculateVelocityRms(wave, false), 2);
            // An empty waveform yields NaN rather than an exception.
            Assert.True(double.IsNaN(FftVelocityCalculator.CalculateVelocityRms(new BaseWaveform(), false)));
        }
    }
}
