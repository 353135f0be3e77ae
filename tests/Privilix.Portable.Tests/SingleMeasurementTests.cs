using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using ModbusDevice;
using Xunit;

namespace Privilix.Portable.Tests
{
    /// <summary>
    /// A single measurement as SingleMeasurementController runs it for the online 3-D location
    /// (BaseLocationDataProvider): SINGLE, BUSY polled until the device is done, then the datasets saved since the
    /// device time of the start, read over function 73 from the stand-in device.
    /// </summary>
    public class SingleMeasurementTests
    {
        private static readonly List<Tuple<int, double, float>> Pulses = Enumerable.Range(0, 20)
            .Select(i => Tuple.Create(0, i * 10.0, -40f + i)).ToList();

        [Fact]
        public void SingleMeasurementReadsTheDatasetItMade()
        {
            using (var stand = new StandInDevice(0, false, 1, "GIS-DM") { MeasureTime = TimeSpan.FromSeconds(2), SinglePulses = Pulses })
            {
                // A dataset the device held before (two channels, so more blocks) is not read again.
                var before = stand.Clock.AddMinutes(-5);
                var old = Pulses.Concat(Pulses.Select(p => Tuple.Create(1, p.Item2, p.Item3)));
                PdDatasets.Add(stand, before, PdDatasets.Blocks("GIS-DM", 1, before, old));
                var controller = new SingleMeasurementController(new DeviceModbusTests.Device("GIS-DM", stand.Port));

                var measurement = controller.StartSingleAsync().Result;

                Assert.NotNull(measurement);
                Assert.Equal("GIS-DM", measurement.DeviceType);
                var made = PdDatasets.Blocks("GIS-DM", 1, DateTime.Now, Pulses);
                Assert.Equal(made.Select(b => b.Item1), measurement.Blocks.Select(b => b.Type));
                Assert.InRange((measurement.Time - stand.Clock).TotalSeconds, -5, 0);
            }
        }

        [Fact]
        public void MeasurementThatDoesNotEndOrDeviceThatDoesNotAnswerGivesNone()
        {
            // BUSY never clears within the wait: no measurement when the wait runs out.
            using (var stand = new StandInDevice(0, false, 1, "GIS-DM") { MeasureTime = TimeSpan.FromHours(1), SinglePulses = Pulses })
            {
                var controller = new SingleMeasurementController(new DeviceModbusTests.Device("GIS-DM", stand.Port)) { WaitDatasetSeconds = 3 };
                var watch = Stopwatch.StartNew();
                Assert.Null(controller.StartSingleAsync().Result);
                Assert.InRange(watch.Elapsed.TotalSeconds, 3, 10);

                // Aborted while the device measures: none, at once.
                controller = new SingleMeasurementController(new DeviceModbusTests.Device("GIS-DM", stand.Port));
                var running = controller.StartSingleAsync();
                System.Threading.Thread.Sleep(1500);
                watch.Restart();
                controller.Abort();
                Assert.Null(running.Result);
                Assert.InRange(watch.Elapsed.TotalSeconds, 0, 1);
            }

            var silent = DeviceModbusTests.Silent();
            try
            {
                var controller = new SingleMeasurementController(new DeviceModbusTests.Device("GIS-DM", ((IPEndPoint)silent.LocalEndpoint).Port)) { WaitDatasetSeconds = 5 };
                Assert.Null(controller.StartSingleAsync().Result);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
