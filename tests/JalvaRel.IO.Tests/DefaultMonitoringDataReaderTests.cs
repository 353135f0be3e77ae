/*
 * Tests the polling reader that the plugin lookup returns for a device type. It runs over TCP
 * against an in-process Modbus device listening on a local port. Each test seeds the device's
 * frame resource and frame counter through DeviceWithFrame, wires the reader's events and its
 * Callback for making a Modbus master, starts the reader and waits for the events through WaitFor.
 * The reader is disposed inside the device's using block, so its polling stops before the device
 * goes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO.Core;
using JalvaRel.IO.F73;
using ModbusDevice;
using Xunit;

namespace JalvaRel.IO.Tests
{
    /// <summary>The live reader Privilix Portable's online windows and the GIS-DM calibration get for a device type.</summary>
    public class DefaultMonitoringDataReaderTests
    {
        /// <summary>
        /// Polls the condition every 20 ms for up to 5 s, then asserts it once more, so a reader
        /// that never raises its event fails the test instead of hanging it.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5))
                Thread.Sleep(20);
            Assert.True(condition());
        }

        /// <summary>
        /// Gives a device whose frame resource holds one encoded frame with a single enabled, ready
        /// channel 0, and whose frame counter is at 1, so a reader started on it sees one new
        /// frame.
        /// </summary>
        private static StandInDevice DeviceWithFrame(string type)
        {
            var device = new StandInDevice(0, false, 1, type);
            var frame = new MonitorDataDescriptor { Time = new DateTime(2026, 1, 2, 3, 4, 5), Freq = 50 };
            frame.Data.Add(new MonitorData(frame) { Channel = 0, IsEnabled = true, IsReady = true });
            device.Resources[Tuple.Create(DefaultMonitoringDataReader.FrameResource, (ushort)0, (ushort)0)] = MonitorFrameCodec.EncodeFrame(frame);
            // The data store is indexed one above the Modbus address, hence the +1. Here and in
            // the tests below, a change of this counter is what makes the reader fetch a frame.
            device.DataStore.HoldingRegisters[DefaultMonitoringDataReader.FrameCounterRegister + 1] = 1;
            return device;
        }

        [Fact]
        public void FramesComeWithBatteryStateAndTheDeviceErrorsAreTold()
        {
            using (var device = DeviceWithFrame("GIS-DM"))
            {
                // Store index 101 is Modbus address 100. The battery callback below reads that
                // address and the reader's ErrorRegister is set to 101, so the one value 5 feeds
                // both the battery and the error report.
                device.DataStore.HoldingRegisters[101] = 5;
                var settings = new ConnectionSettings { Type = ConnectionSettings.ConnectionType.TCPIP, Host = "127.0.0.1", Port = device.Port };
                // The lookup by type string must yield the default reader, because the cast in the
                // last assertion depends on it.
                var reader = MonitoringDataReaderPlugins.GetMonitorDataReader("GIS-DM");
                Assert.IsType<DefaultMonitoringDataReader>(reader);
                var frames = new List<MonitorDataObtainedEventArgs>();
                var errors = new List<ReaderErrorEventArgs>();
                var batteryReads = 0;
                reader.NewDataObtained += (sender, e) => frames.Add(e);
                reader.DeviceError += (sender, e) => errors.Add(e);
                reader.Callback = settings.CreateModbusMaster;
                reader.ErrorRegister = 101;
                // Counts its calls so the test can see how often the reader asks for the battery;
                // the value it returns is what each frame carries as BatteryInfo.
                reader.BatteryCallback = master =>
                {
                    batteryReads++;
                    return master.ReadHoldingRegisters(1, 100, 1)[0];
                };
                // Disposing the reader at the end of this block stops it while the device is still
                // up.
                using (reader)
                {
                    Assert.True(reader.Start());
                    // The first poll brings both the frame and one error report carrying the
                    // register value.
                    WaitFor(() => frames.Count == 1 && errors.Count == 1);
                    Assert.Equal((ushort)5, frames[0].BatteryInfo);
                    // The default reader adds no register values to the frame's map, unlike the
                    // reader in the next test.
                    Assert.Empty(frames[0].Map);
                    Assert.Equal((ushort)5, errors[0].Errors);

                    // A new error value is told once; the battery is not read again within its interval.
                    device.DataStore.HoldingRegisters[101] = 9;
                    // Moving the counter from 1 to 2 brings the second frame, and with it the
                    // changed error value 9.
                    device.DataStore.HoldingRegisters[DefaultMonitoringDataReader.FrameCounterRegister + 1] = 2;
                    WaitFor(() => frames.Count == 2 && errors.Count == 2);
                    Assert.Equal((ushort)9, errors[1].Errors);
                    Assert.Equal(1, batteryReads);
                    // ReadRange reads holding registers straight from the device; here address 100
                    // now holds 9.
                    Assert.Equal(new ushort[] { 9 }, ((DefaultMonitoringDataReader)reader).ReadRange(100, 1));
                }
            }
        }

        [Fact]
        public void VlfReaderHandsOnTheTestVoltageWithEachFrame()
        {
            using (var device = DeviceWithFrame("CDM-6/15/30/45"))
            {
                // Written one above the voltage register's address, because the data store is
                // offset by one.
                device.DataStore.HoldingRegisters[Cdm6153045OnlineReader.VlfVoltageRegister + 1] = 123;
                var settings = new ConnectionSettings { Type = ConnectionSettings.ConnectionType.TCPIP, Host = "127.0.0.1", Port = device.Port };
                var reader = (Cdm6153045OnlineReader)MonitoringDataReaderPlugins.GetMonitorDataReader("CDM-6/15/30/45");
                // With IsVLF set, the reader reads the test-voltage register for each frame and
                // puts its value in the frame's map under that register's address, which the final
                // assertion looks up.
                reader.IsVLF = true;
                MonitorDataObtainedEventArgs frame = null;
                reader.NewDataObtained += (sender, e) => frame = e;
                reader.Callback = settings.CreateModbusMaster;
                using (reader)
                {
                    Assert.True(reader.Start());
                    WaitFor(() => frame != null);
                    Assert.Equal((ushort)123, frame.Map.Single(r => r.Address == Cdm6153045OnlineReader.VlfVoltageRegister).Value);
                }
            }
        }
    }
}
