using System;
using System.Linq;
using JalvaRel.Data.Processing;
using Xunit;

namespace JalvaRel.Data.Tests
{
    public class LocationTests
    {
        static readonly PDSensorPack Pack = new PDSensorPack
        {
            LX = 2, LY = 2, LZ = 2, Speed = 0.2,
            Sensors =
            {
                new PDSensorPack.Position { Channel = 0, X = 0, Y = 0, Z = 0 },
                new PDSensorPack.Position { Channel = 1, X = 2, Y = 0, Z = 0 },
                new PDSensorPack.Position { Channel = 2, X = 0, Y = 2, Z = 0 },
                new PDSensorPack.Position { Channel = 3, X = 0, Y = 0, Z = 2 },
                new PDSensorPack.Position { Channel = 4, X = 2, Y = 2, Z = 2 },
            }
        };

        /// <summary>Arrival (ms) at each sensor of a discharge at source fired at t0 ms.</summary>
        static double[] Arrivals(SensorPoint source, double t0) => Pack.Sensors.Select(s =>
            t0 + Math.Sqrt(Math.Pow(s.X - source.X, 2) + Math.Pow(s.Y - source.Y, 2) + Math.Pow(s.Z - source.Z, 2)) / Pack.Speed / 1e6).ToArray();

        [Fact]
        public void DischargesSeenOnAllSensorsAreLocatedWhereTheirArrivalTimesPoint()
        {
            var sources = new[] { new SensorPoint(0.5, 1.2, 0.7), new SensorPoint(1.6, 0.3, 1.1) };
            var channels = Pack.Sensors.Select(_ => new (double, double, double)[2]).ToArray();
            for (int d = 0; d < sources.Length; d++)
            {
                var times = Arrivals(sources[d], 3.0 + d);
                for (int s = 0; s < times.Length; s++)
                    channels[s][d] = (90.0, 1.0, times[s]);
            }
            // A pulse seen on one sensor only has no partners and is not located.
            channels[2] = channels[2].Concat(new[] { (10.0, 1.0, 7.0) }).ToArray();

            var result = new LocationUnit3D(Pack).Locate(PdTestData.Device(channels));

            Assert.Equal(2, result.Result.Count);
            foreach (var (found, source) in result.Result.Zip(sources, (f, s) => (f, s)))
            {
                Assert.Equal(source.X, found.X, 6);
                Assert.Equal(source.Y, found.Y, 6);
                Assert.Equal(source.Z, found.Z, 6);
            }
            Assert.Same(Pack, result.Pack);
        }

        [Fact]
        public void FewerThanFourSensorsLocateNothing()
        {
            var sensors = Pack.Sensors.Take(3).Select(s => new SensorPoint(s.X, s.Y, s.Z)).ToArray();
            Assert.Null(LocationUnit3D.Solve(sensors, new[] { 0.0, 0.0, 0.0 }, 0.2));
        }

        [Fact]
        public void AbsoluteGisDistanceIsFinalWhereRelativeIsDoubled()
        {
            // Callers halve the relative distance and take the absolute one as it is (GisPulseProcessorResultPack,
            // AutoLocationModule), so both must place one arrival difference at the same point of a 100 m section:
            // sensor 1 hearing the pulse 60 m of travel later puts it 20 m from sensor 0.
            var settings = new GISPulseProcessorSettings { IsAbsolute = true, Distance = 100, ShortFactor = new ScaleFactor("air", 0.299792458 / 0.3) };
            settings.GetActualDistanceDistance(60 / 0.3, 100, out var absolute, out var sensorDistance);
            settings.IsRelative = true;
            settings.GetDistance(60 / 0.3, 100, out var relative, out _);

            Assert.Equal(60, sensorDistance, 6);
            Assert.Equal(20, absolute, 6);
            Assert.Equal(absolute, relative / 2, 6);
        }
    }
}
