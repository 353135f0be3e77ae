using System;
using System.Collections.Generic;
using System.Linq;
using JalvaRel.Data.Processing;
using JalvaRel.Data.RFM;
using netExtensionLib.Wavelet.Utils;
using Xunit;

namespace JalvaRel.Data.Tests
{
    public class WaveformTests
    {
        /// <summary>A Gaussian pulse sigma samples wide, of amplitude at sample centre.</summary>
        static double Pulse(int i, double centre, double amplitude, double sigma)
        {
            var t = (i - centre) / sigma;
            return amplitude * Math.Exp(-t * t / 2);
        }

        [Fact]
        public void Tdr_trace_of_a_defect_locates_it_from_the_reflection_of_the_far_end()
        {
            // 500 m of cable with short factor 1.5 (5.0035 ns/m), 10 ns samples; a defect at 200 m sends its pulse
            // straight to the sensor (sample 100) and by the far end 2 * 300 m later (3002 ns, sample 400.2).
            const double dt = 10, length = 500, shortFactor = 1.5;
            var random = new Random(1);
            var reflection = 100 + 2 * (length - 200) * CWTReflectometer.GetNsPerMeter(shortFactor) / dt;
            var trace = Enumerable.Range(0, 800).Select(i => Pulse(i, 100, 0.05, 3) + Pulse(i, reflection, -0.02, 3) + (random.NextDouble() - 0.5) * 0.001).ToArray();

            // As the TDR windows do: pulses by the wavelet transform, delays after the main pulse, then the location.
            var processor = new CWTSignalProcessor(trace, dt, true);
            processor.Process();
            var pulses = processor.FindPulses(out var filtered, dt, length);
            var main = pulses.Single(p => p.IsMainCluster);
            Assert.Equal(100, main.ActualTime, 0);
            Assert.Equal(trace.Length, filtered.Length);
            var delays = pulses.Select(p => new CalculatedPulseDelay { Amp = p.Magnitude, Delay = (p.ActualTime - main.ActualTime) * dt, Offset = main.ActualTime * dt }).ToList();
            var frequency = PulseFrequencyCalculator.GetFrequencyMhz(trace, dt, true);

            var meters = CWTReflectometer.GetPulseLocation(new CWTReflectometer.LineElement[0], delays, length, shortFactor, 0, frequency, out var maxValid, false);

            Assert.InRange(meters, 198, 202);
            // A defect this far from the sensor is told apart from it (no "<=" in the result).
            Assert.InRange(maxValid, 0, 200);
        }

        [Fact]
        public void Moisture_scan_flags_the_samples_where_recent_traces_leave_the_long_average()
        {
            var scanner = new MoistScanner(20, 5);
            var steady = Enumerable.Range(0, 100).Select(i => Pulse(i, 20, 1, 3)).ToArray();
            MoistScannerResult result = null;
            for (int n = 0; n < 15; n++)
                result = scanner.Add(steady);
            Assert.False(result.IsDifferent);

            // A new reflection (a drop) appears at sample 60 in the latest traces.
            var changed = Enumerable.Range(0, 100).Select(i => Pulse(i, 20, 1, 3) + Pulse(i, 60, 0.3, 2)).ToArray();
            for (int n = 0; n < 5; n++)
                result = scanner.Add(changed);

            Assert.True(result.IsDifferent);
            Assert.InRange(result.RangeFrom, 55, 60);
            Assert.InRange(result.RangeTo, 60, 65);
            Assert.Equal(100, result.PositiveEnergy + result.NegativeEnergy, 6);
        }

        [Fact]
        public void Lm6_header_decodes_the_cycles_into_channels_with_their_location_data()
        {
            var header = new LM6.stParameters
            {
                SamplingRate = 1000,
                Frequency = 50,
                ChannelMask = 0b01,
                AmplitudeScale = 0.5f,
                PhaseOffset = 90,
                SpeedOfSound = 340,
                LX = 1, LY = 2, LZ = 3,
                Sensors = Enumerable.Range(0, 12).Select(i => (float)i).ToArray()
            };
            header = header.Serialize().Deserialize<LM6.stParameters>();
            var cycles = new List<Tuple<int, byte[]>>
            {
                Tuple.Create(2, BitConverter.GetBytes((short)4).Concat(BitConverter.GetBytes((short)-6)).ToArray()),
                Tuple.Create(3, BitConverter.GetBytes((short)2)),
                Tuple.Create(2, BitConverter.GetBytes((short)8)),
            };

            var device = header.GetData(cycles);

            Assert.Equal(new[] { 0, 1 }, device.Select(c => c.Number));
            var first = device[0];
            Assert.Same(device, first.Owner);
            Assert.True(first.IsEnabled);
            Assert.False(device[1].IsEnabled);
            // The channel's cycles follow each other; samples are counts times mV per count, 1 ms apart.
            Assert.Equal(new[] { 2f, -3f, 4f }, first.Points.Select(p => p.Amplitude));
            Assert.Equal(0.002f, first.Points[2].Time);
            Assert.Equal(36, first.Points[2].Phase, 6);
            Assert.Equal(90, first.Offset);
            Assert.True(device.HasLocationInfo);
            Assert.Equal((340.0, 3.0), (device.LocationInfo.SpeedOfSound, device.LocationInfo.LZ));
            Assert.Equal((9.0, 10.0, 11.0), (device.LocationInfo.Sensors[3].X, device.LocationInfo.Sensors[3].Y, device.LocationInfo.Sensors[3].Z));
        }
    }
}
