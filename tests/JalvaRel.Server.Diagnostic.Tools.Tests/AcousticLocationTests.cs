using System;
using System.Linq;
using JalvaRel.Data;
using JalvaRel.Data.AR700;
using JalvaRel.Server.Diagnostic.Charts;
using Xunit;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    /// <summary>
    /// The acoustic PD location of an AR700 measurement: its location tab (ACLocationControl) hands the device, built
    /// as the AR700 browser builds it (sensors, size and speed from the header, one channel of samples per sensor), to
    /// AcousticLocationTool.Solve, whose points are drawn in the part's cube.
    /// </summary>
    public class AcousticLocationTests
    {
        [Fact]
        public void BurstsReachingTheSensorsAtTheirDelaysLocateTheSource()
        {
            const int rate = 1000000, start = 3000;
            var source = new SensorPoint(1.2, 0.4, 0.6);
            var device = new AcousticDevice();
            device.LocationInfo.SpeedOfSound = 1400;
            device.LocationInfo.LX = 2;
            device.LocationInfo.LY = 1;
            device.LocationInfo.LZ = 1.5;
            var sensors = new[] { new SensorPoint(0, 0, 0), new SensorPoint(2, 0, 0), new SensorPoint(0, 1, 0), new SensorPoint(0, 0, 1.5) };
            for (int i = 0; i < 4; i++)
            {
                device.LocationInfo.Sensors.Add(i, sensors[i]);
                var channel = new AcousticChannel { Owner = device, Number = i, SamplingRate = rate };
                // A 32-sample burst arriving after the sound's travel time from the source.
                var onset = start + (int)Math.Round(Distance(source, sensors[i]) / device.LocationInfo.SpeedOfSound * rate);
                for (int j = 0; j < 16384; j++)
                    channel.Points.Add(new AR700AcousticPoint(j >= onset && j < onset + 32 ? (j % 2 == 0 ? 800 : -800) : 0, j, 50, channel, rate));
                device.Add(channel);
            }

            var points = new AcousticLocationTool().Solve(device).ToList();

            // The arrival times as found give the source; the same times nudged by up to 20 µs give points around it.
            Assert.Contains(points, p => Distance(p, source) < 0.01);
            Assert.All(points, p => Assert.InRange(Distance(p, source), 0, 0.1));
        }

        static double Distance(SensorPoint a, SensorPoint b) =>
            Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));
    }
}
