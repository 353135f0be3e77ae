/*
 * Tests the online test model. It covers the value storage that keeps a trend per parameter on the
 * device's clock, the threshold template that grades the charge against the test voltage, the
 * environment that polls instruments over Modbus, and the player that records a test and plays it
 * back. The first test feeds frames through a fixed order of calls: ClearOlder with the frame
 * time, Append for each parameter, then ProcessThresholds against the template.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO.F73;
using JalvaRel.IO.OnlineTest;
using ModbusDevice;
using Xunit;

namespace JalvaRel.IO.Tests
{
    /// <summary>The online test's model as the online test window drives it frame by frame.</summary>
    public class OnlineTestTests
    {
        /// <summary>The template the window writes when there are no settings yet.</summary>
        private static OnlineTestTemplate DefaultTemplate()
        {
            // Two minor-inspection steps, voltage 0–10 and 10–1000, both at 10, plus a
            // further-inspection threshold of 20 on the upper step. A voltage of 5 falls in the
            // first step and 50 in the second.
            return new OnlineTestTemplate
            {
                Thresholds = new ObservableCollection<OnlineTestThreshold>
                {
                    new OnlineTestThreshold { State = (int)OnlineTestState.MinorInspectProcessing, VoltageRange = new OnlineTestRange(0, 10), Value = 10 },
                    new OnlineTestThreshold { State = (int)OnlineTestState.MinorInspectProcessing, VoltageRange = new OnlineTestRange(10, 1000), Value = 10 },
                    new OnlineTestThreshold { State = (int)OnlineTestState.FurtherInspectionRequired, VoltageRange = new OnlineTestRange(10, 1000), Value = 20 }
                }
            };
        }

        [Fact]
        public void StagesAndChargeStateFollowTheTestVoltage()
        {
            var template = DefaultTemplate();
            var storage = new OnlineTestValueStorage();
            var time = new DateTime(2026, 5, 1, 10, 0, 0);

            // One frame: the clock moves to the frame time, voltage and Q02 charge are stored at
            // that time, and the thresholds are applied to the storage. The time then moves on 1 s
            // for the next frame.
            void Frame(double voltage, double q02)
            {
                storage.ClearOlder(time);
                storage.Append(voltage, time, (int)OnlineTestParameter.Voltage);
                storage.Append(q02, time, (int)OnlineTestParameter.Q02);
                storage.ProcessThresholds(template);
                time = time.AddSeconds(1);
            }

            // Voltage 5 lies in the first step, and a charge of 3 is under every threshold.
            Frame(5, 3);
            Assert.True(template.UpdateStatus(5, 3));
            // A second update inside the same step returns false where the first one returned
            // true.
            Assert.False(template.UpdateStatus(6, 4));
            // State 0: no threshold is exceeded.
            Assert.Equal(0, storage.Values[(int)OnlineTestParameter.Q02].State);

            // The voltage rises into the second step: the first passed; 15 pC exceeds the 10 pC threshold only.
            Frame(50, 15);
            Assert.True(template.UpdateStatus(50, 15));
            Assert.Equal(new[] { OnlineTestThresholdStatus.Ok, OnlineTestThresholdStatus.Error, OnlineTestThresholdStatus.InProgress },
                template.Thresholds.Select(t => t.Status).ToArray());
            // The storage's Q02 state takes the state of the threshold that was exceeded.
            Assert.Equal((int)OnlineTestState.MinorInspectProcessing, storage.Values[(int)OnlineTestParameter.Q02].State);
            Frame(50, 25);
            // At 25 the threshold of 20 is exceeded too, and the state becomes that threshold's
            // state.
            Assert.Equal((int)OnlineTestState.FurtherInspectionRequired, storage.Values[(int)OnlineTestParameter.Q02].State);

            // Reset puts every threshold back to Waiting.
            template.Reset();
            Assert.All(template.Thresholds, t => Assert.Equal(OnlineTestThresholdStatus.Waiting, t.Status));
        }

        [Fact]
        public void StorageKeepsTheDeviceTimeLine()
        {
            var storage = new OnlineTestValueStorage();
            var deviceTime = new DateTime(2020, 1, 1, 12, 0, 0);
            // Ten points one second apart on parameter 0, and each one is accepted.
            for (int s = 0; s < 10; s++)
            {
                Assert.True(storage.Append(s, deviceTime.AddSeconds(s), 0));
            }
            // A NaN value is refused.
            Assert.False(storage.Append(double.NaN, deviceTime.AddSeconds(10), 0));

            // The device's clock went back 5 s: the newer points go; the clock follows the device, not the computer.
            storage.ClearOlder(deviceTime.AddSeconds(4));
            // The points after +4 s go, leaving the five at 0 to 4 s.
            Assert.Equal(5, storage.Values[0].Trend.Count);
            // The current value is the newest point, the one at +4 s, which holds 4.
            Assert.True(storage.GetCurrentValue(0, out var value, 2));
            Assert.Equal(4, value);
            // Cleanup(2.5) keeps the points within 2.5 s of +4 s: 4 − 2.5 = 1.5, so 2, 3 and 4
            // remain.
            storage.Cleanup(2.5);
            Assert.Equal(new[] { 2, 3, 4 }, storage.Values[0].Trend.Keys.OrderBy(t => t).Select(t => (t - deviceTime).Seconds));
            // Parameter 1 never had a value.
            Assert.False(storage.GetCurrentValue(1, out _, 2));

            // Moving the clock to +20 s leaves the +4 s point 16 s behind, and with 2 s given no
            // current value is returned.
            storage.ClearOlder(deviceTime.AddSeconds(20));
            Assert.False(storage.GetCurrentValue(0, out _, 2));
        }

        [Fact]
        public void EnviromentReadsTheTestVoltageFromItsInstrument()
        {
            using (var meter = new StandInDevice(0, true, 3, "OMIXP99M3"))
            {
                // 12.5 kV as a float, high word first.
                var bits = BitConverter.ToInt32(BitConverter.GetBytes(12.5f), 0);
                meter.DataStore.HoldingRegisters[1] = (ushort)(bits >> 16);
                meter.DataStore.HoldingRegisters[2] = (ushort)bits;
                var settings = new OnlineTestSettings();
                settings.Deices.Add(new OnlineTestDevice
                {
                    Key = "OMIXP99M3",
                    Connection = new ConnectionSettings { Type = ConnectionSettings.ConnectionType.TCPClient, Protocol = Protocol.ModbusRtu, Host = "127.0.0.1", Port = meter.Port, ModbusAddress = 3 }
                });
                // A device with an unknown key and no connection is left out of the environment's
                // devices, as the next assertion checks.
                settings.Deices.Add(new OnlineTestDevice { Key = "UNKNOWN" });

                using (var enviroment = new OnlineTestEnviroment(settings))
                {
                    Assert.Equal(new[] { "OMIXP99M3" }, enviroment.Devices.Select(d => d.Title));
                    // Starting connects to the instrument as a Modbus RTU client over TCP, with
                    // the address and port given in its connection settings.
                    enviroment.StartAsync().Wait();
                    var deadline = DateTime.Now.AddSeconds(10);
                    double voltage;
                    // Polls every 50 ms, for up to 10 s, until the storage has a current voltage.
                    while (!enviroment.ValueStorage.GetCurrentValue((int)OnlineTestParameter.Voltage, out voltage, 2) && DateTime.Now < deadline)
                    {
                        Thread.Sleep(50);
                    }
                    Assert.Equal(12.5, voltage);
                }
            }
        }
        [Fact]
        public void RecordedTestPlaysBackWithItsValuesAndSettings()
        {
            var temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var folder = Path.Combine(temp, "rec");
            Directory.CreateDirectory(folder);
            try
            {
                // Selects channel 2, the channel of each recorded frame.
                var settings = new OnlineTestSettings { SelectedPdChannel = 2 };
                settings.Templates.Add(DefaultTemplate());
                settings.Templates[0].Name = "Cable 10 kV";
                var storage = new OnlineTestValueStorage();
                var start = new DateTime(2026, 5, 1, 10, 0, 0);
                DateTime created;
                // The recorder works in the temp folder; SaveToAsync later writes the recording
                // into folder.
                using (var recorder = new OnlineTestPlayerComplex(settings, storage, temp))
                {
                    for (int i = 0; i < 2; i++)
                    {
                        var frame = new MonitorDataDescriptor { Time = start.AddMilliseconds(100 * i), Freq = 50 };
                        frame.Data.Add(new MonitorData(frame) { Channel = 2, IsEnabled = true, IsReady = true });
                        // Charges of 10 and 20 are stored at the frame times, one per frame. The
                        // voltage is stored as 5 at the start time both times.
                        storage.Append(10 * (i + 1), frame.Time, (int)OnlineTestParameter.Q02);
                        storage.Append(5, start, (int)OnlineTestParameter.Voltage);
                        recorder.AppendAsync(new MonitorDataObtainedEventArgs(frame)).Wait();
                    }
                    // Saving writes a .msrt file and a .msot file named by the recorder's
                    // CreationTime in ticks, which is the path built below.
                    recorder.SaveToAsync(folder).Wait();
                    created = recorder.CreationTime;
                }
                var name = Path.Combine(folder, created.Ticks.ToString());

                using (var player = new OnlineTestPlayerComplex(name + ".msrt", name + ".msot"))
                {
                    var stored = new List<(DateTime, List<OnlineTestStoredValue>)>();
                    // Playback raises these events while the test thread reads the list, hence the
                    // lock on both sides.
                    player.NewStorageValues += (sender, e) => { lock (stored) stored.Add(e); };
                    player.LoadAsync().Wait();
                    Assert.Equal("Cable 10 kV", player.Settings.Templates.Single().Name);
                    Assert.Equal(3, player.Settings.Templates[0].Thresholds.Count);
                    // Min and Max are the first and last frame times, 100 ms apart.
                    Assert.Equal((start, start.AddMilliseconds(100)), (player.PdPlayer.Min, player.PdPlayer.Max));
                    var deadline = DateTime.Now.AddSeconds(5);
                    while (DateTime.Now < deadline && stored.Count < 2)
                        Thread.Sleep(20);
                    // Paused so playback does not go on adding values while they are checked.
                    player.PdPlayer.IsPaused = true;
                    lock (stored)
                    {
                        // The voltage once (it did not change), the charge with each frame.
                        Assert.Equal(new[] { 2, 1 }, stored.Take(2).Select(s => s.Item2.Count));
                        // The second event holds only the charge of the second frame, which is 20.
                        Assert.Equal(20, stored[1].Item2.Single().Value);
                    }
                }

                // The export fills the storage of a player of its own at once.
                using (var player = new OnlineTestPlayerComplex(name + ".msrt", name + ".msot"))
                {
                    player.LoadAsync().Wait();
                    player.PdPlayer.IsPaused = true;
                    // FillStorageAsync loads every recorded charge at once, here 10 and 20,
                    // without waiting for playback.
                    player.FillStorageAsync().Wait();
                    Assert.Equal(new[] { 10.0, 20.0 }, player.Storage.Values[(int)OnlineTestParameter.Q02].Trend.OrderBy(p => p.Key).Select(p => p.Value));
                }
            }
            finally
            {
                Directory.Delete(temp, true);
            }
        }
    }
}
