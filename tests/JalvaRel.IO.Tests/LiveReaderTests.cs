using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO.F73;
using Modbus.Device;
using ModbusDevice;
using Xunit;

namespace JalvaRel.IO.Tests
{
    public class LiveReaderTests
    {
        static MonitorDataDescriptor Frame(DateTime time, double amplitude)
        {
            var frame = new MonitorDataDescriptor { Time = time, Freq = 50, PhShift = 30, Temperature = 21.5, Divider = 3, NumOfPart = 1 };
            var channel = new MonitorData(frame) { Channel = 2, IsEnabled = true, IsReady = true, SinCount = 50, Sens = 2.5, RatedVoltage = 10, PDI = 0.125 };
            channel.Pulses.Add(new BriefPulse(channel) { ActualAmplitude = amplitude, Phase = 225.5, SinCount = 7 });
            frame.Data.Add(channel);
            return frame;
        }

        static byte[] BigEndian(params object[] values)
        {
            var bytes = new List<byte>();
            foreach (var value in values)
            {
                var part = value is float f ? BitConverter.GetBytes(f) : BitConverter.GetBytes((ushort)(int)value);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(part);
                bytes.AddRange(part);
            }
            return bytes.ToArray();
        }

        static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(5))
                Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void Reader_hands_on_the_device_frame_then_its_tdr_read_upsampled_and_sends_its_settings()
        {
            using (var device = new StandInDevice(0, false, 1, "CDM-6/15/30/45"))
            {
                var time = new DateTime(2026, 1, 2, 3, 4, 5, 600);
                device.Resources[Tuple.Create((ushort)40, (ushort)0, (ushort)0)] = MonitorFrameCodec.EncodeFrame(Frame(time, -0.03));
                device.DataStore.HoldingRegisters[Cdm6153045OnlineReader.FrameCounterRegister + 1] = 1;
                // A TDR read of 10 ns samples: one pulse of trigger group 3, samples 0, 1, 0 V.
                device.Resources[Tuple.Create((ushort)41, (ushort)0, (ushort)0)] = BigEndian(10f, 1, 3, 3, 0f, 1f, 0f);

                var reader = MonitoringDataReaderPlugins.GetMonitorDataReader("CDM-6/15/30/45");
                reader.Callback = () =>
                {
                    var client = new TcpClient();
                    var master = ModbusIpMaster.CreateIp(client);
                    client.Connect("127.0.0.1", device.Port);
                    return master;
                };
                reader.SelectedChannel = 2;
                reader.UpsampleTdr = 2;
                reader.TdrControl.ReadTdr = true;
                var frames = new BlockingCollection<MonitorDataObtainedEventArgs>();
                var tdrs = new BlockingCollection<MonitorDataObtainedEventArgs>();
                reader.NewDataObtained += (s, e) => frames.Add(e);
                reader.NewTdr += (s, e) => tdrs.Add(e);
                try
                {
                    Assert.True(reader.Start());
                    Assert.True(frames.TryTake(out var got, 5000));
                    var channel = got.Descriptor.Data.Single();
                    Assert.Equal(time, got.Descriptor.Time);
                    Assert.Equal((3, 1, 50.0, 21.5), (got.Descriptor.Divider, got.Descriptor.NumOfPart, got.Descriptor.Freq, got.Descriptor.Temperature));
                    Assert.True(double.IsNaN(got.Descriptor.Humidity));
                    Assert.Equal((2u, true, true, false, 50, 2.5), (channel.Channel, channel.IsEnabled, channel.IsReady, channel.IsUHF, channel.SinCount, channel.Sens));
                    var pulse = channel.Pulses.Single();
                    Assert.Equal((-0.03f, 225.5, 7), ((float)pulse.ActualAmplitude, pulse.Phase, pulse.SinCount));
                    // Phases come shifted by the frame's phase shift.
                    Assert.Equal(255.5, got.Descriptor.GetPhase(pulse.Phase, channel), 6);

                    // The reader sends the channel and the TDR switch; an unchanged frame counter brings no frame.
                    WaitFor(() => device.DataStore.HoldingRegisters[Cdm6153045OnlineReader.ChannelRegister + 1] == 2
                        && device.DataStore.HoldingRegisters[Cdm6153045OnlineReader.TdrOnRegister + 1] == 1);
                    Assert.False(frames.TryTake(out _, 500));

                    device.DataStore.HoldingRegisters[Cdm6153045OnlineReader.TdrCounterRegister + 1] = 1;
                    Assert.True(tdrs.TryTake(out var tdr, 5000));
                    Assert.Equal(5.0, tdr.Descriptor.Tdr.Dt);
                    var item = tdr.Descriptor.Tdr.Items.Single();
                    Assert.Equal(3, item.Id);
                    Assert.Equal(new[] { 0, 0.5, 1, 0.5, 0 }, item.TDR);
                }
                finally
                {
                    reader.Dispose();
                }
            }
        }

        [Fact]
        public void Recording_is_indexed_by_Convert_and_a_frame_cut_short_is_dropped()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var start = new DateTime(2026, 1, 2, 3, 4, 5);
                string file;
                using (var recorder = new RuntimePlayer(folder, start))
                {
                    file = recorder.Filename;
                    recorder.Append(new MonitorDataObtainedEventArgs(Frame(start, 0.01)));
                    recorder.Append(new MonitorDataObtainedEventArgs(Frame(start.AddSeconds(1), 0.02)));
                }
                // The recorder stopped while writing a third frame: its length is there, its bytes are not.
                var length = new FileInfo(file).Length;
                using (var stream = new FileStream(file, FileMode.Append))
                    stream.Write(new byte[] { 0, 0, 1, 0, 7 }, 0, 5);

                using (var player = new RuntimePlayer(file, false))
                    Assert.Equal(2, player.Convert());

                var bytes = File.ReadAllBytes(file);
                // Footer: 2 entries of 16 bytes, the count and "MSRI" right after the second frame.
                Assert.Equal(length + 2 * 16 + 4 + 4, bytes.Length);
                Assert.Equal("MSRI", System.Text.Encoding.ASCII.GetString(bytes, bytes.Length - 4, 4));
                Assert.Equal(2, bytes[bytes.Length - 5]);
                using (var player = new RuntimePlayer(file, false))
                    Assert.Equal(-1, player.Convert());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
