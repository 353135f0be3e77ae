/*
 * Drives DALNORIOOnlineReader against a StandInModule that builds and sends device frames. Start
 * runs a short measurement and Stop ends it, and data frames become NewData events holding a
 * zone-by-period payload. Waveform frames become Waveform events, acoustic data goes to
 * AudioCallback, and a PRPD accumulator can be filled. Some tests skip Start and push raw bytes
 * with module.Send, then assert right after it returns. Those tests show that parsing, buffering
 * of partial frames and event raising all happen within that call.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DALNORIO.Data.Common;
using DALNORIO.Data.Stack;
using DalnorioServer;
using PDUnit.Communication;
using Xunit;

namespace DALNORIO.Data.Tests
{
    public class OnlineReaderTests
    {
        /// <summary>
        /// Payload codes map linearly onto the channel header range, with code 1 at Min and 65535
        /// at Max. Code 32768 therefore lands exactly midway, and 0 stays free for empty cells.
        /// </summary>
        private static double Amplitude(DALNORIOData d, int zone, int period)
        {
            var h = d.Channel.Header;
            return h.Min + (d.Channel.Payload[zone, period] - 1) / 65534.0 * (h.Max - h.Min);
        }

        [Fact]
        public void Start_parses_data_frames_raises_NewData_and_fills_the_PRPD_accumulator()
        {
            using (var module = new StandInModule())
            {
                // A single pulse is placed at zone 32 with raw code 250.
                module.Pulses[32] = 250;
                var reader = new DALNORIOOnlineReader(module)
                {
                    PhaseControllerEnabled = false,
                    Accumulator = new PRPDAccumulatorGroup(),
                };
                var received = new ConcurrentQueue<DALNORIOData>();
                var frames = 0;
                reader.NewData += (s, e) => received.Enqueue(e.Data);
                reader.FrameReceived += (s, e) => Interlocked.Increment(ref frames);

                // The test expects 128 zones by 10 periods, with exactly ten non-zero cells: the
                // one pulse in each period. The accumulator counts it at [zone 32, raw code 250]
                // at least ten times.
                Assert.True(reader.Start(null, 3000));
                reader.Stop();

                var data = received.First();
                Assert.Equal(128, data.Header.M);
                Assert.Equal(10, data.Header.P);
                Assert.Equal(21.5f, data.Header.Temperature);
                Assert.Equal(UnitOfAmplitude.dBm, data.Channel.Header.Units);
                // UHF code 250 is 5 steps of 0.3413 dB above code 245 (0 dBm).
                Assert.Equal(1.706, Amplitude(data, 32, 0), 2);
                Assert.Equal(10, Enumerable.Range(0, 128).Sum(z => Enumerable.Range(0, 10).Count(p => data.Channel.Payload[z, p] != 0)));
                Assert.True(frames >= 1);
                Assert.True(reader.Accumulator[0].PRPD[32, 250] >= 10);
                Assert.Equal(enMeasurementType.UHF, reader.ChannelDataTypes[0]);
            }
        }

        [Fact]
        public void Waveform_start_sends_its_settings_and_raises_converted_waveforms()
        {
            // Relative to code 245, the samples 248 and 255 are 3 and 10 steps of 0.3413, which
            // gives 1.024 and 3.413.
            using (var module = new StandInModule { Waveform = new byte[] { 245, 248, 255 } })
            {
                var reader = new DALNORIOOnlineReader(module) { PhaseControllerEnabled = false };
                var waveforms = new ConcurrentQueue<DALNORIOWaveformEventArgs>();
                reader.Waveform += (s, e) => waveforms.Enqueue(e);

                // The requested cmpP of 65535 is expected to reach the module as 16383. The
                // shift_pulse of 120 was never set here, so the reader fills it in itself.
                Assert.True(reader.Start(new DALNORIOStartup { IsVaweformEnabled = true, lengthRFM = DALNORIOWfLen.L2048, cmpP = 65535 }, 3000));
                // Waveforms arrive asynchronously after Start, so the test waits up to 3 s before
                // stopping.
                SpinWait.SpinUntil(() => !waveforms.IsEmpty, 3000);
                reader.Stop();

                var start = module.LastStart.Value;
                Assert.Equal(DALNORIOWfStartType.Default, start.start_waveform);
                Assert.Equal(DALNORIOWfLen.L2048, start.lengthRFM);
                Assert.Equal(16383, start.cmpP);
                Assert.Equal(120, start.shift_pulse);
                var w = waveforms.First();
                Assert.Equal(new[] { 0f, 1.024f, 3.413f }, w.Source.Select(v => (float)Math.Round(v, 3)));
                Assert.Equal(60f, w.FADC);
            }
        }

        [Fact]
        public void A_waveform_split_in_two_waits_for_its_second_part_and_the_frames_after_the_first_still_parse()
        {
            using (var module = new StandInModule { Waveform = new byte[] { 245, 248 } })
            {
                module.Pulses[5] = 250;
                var reader = new DALNORIOOnlineReader(module) { PhaseControllerEnabled = false };
                var waveforms = new ConcurrentQueue<DALNORIOWaveformEventArgs>();
                var data = 0;
                reader.Waveform += (s, e) => waveforms.Enqueue(e);
                reader.NewData += (s, e) => data++;

                // Divider 2 marks a waveform sent in two parts, and NumOfData 1 marks the second
                // part. The header is reset afterwards, so DataFrame builds an ordinary frame.
                module.Header.Divider = 2;
                var first = module.WaveformFrame();
                module.Header.NumOfData = 1;
                var second = module.WaveformFrame();
                module.Header.Divider = 1;
                module.Header.NumOfData = 0;

                // The first part and a data frame go out in one Send. The data is raised at once,
                // but the half waveform is held back.
                module.Send(first.Concat(module.DataFrame()).ToArray());
                Assert.Equal(1, data);
                Assert.Empty(waveforms);
                module.Send(second);
                // The second part completes the waveform: 2 + 2 bytes give 4 samples.
                Assert.Equal(4, waveforms.Single().Source.Length);
            }
        }

        [Fact]
        public void Acoustic_data_is_rendered_to_audio_by_the_callback()
        {
            using (var module = new StandInModule())
            {
                // Acoustic measurement with pulses at zones 10 and 70.
                module.Header.MeasType = enMeasurementType.AC;
                module.Pulses[10] = 200;
                module.Pulses[70] = 120;
                var reader = new DALNORIOOnlineReader(module) { PhaseControllerEnabled = false };
                var chunks = new ConcurrentQueue<AudioChunk>();
                reader.AudioCallback = c => chunks.Enqueue(c);

                Assert.True(reader.Start(null, 3000));
                reader.Stop();

                // 10 periods at 50 Hz = 0.2 s at 22050 samples a second.
                var raw = chunks.First().Raw;
                Assert.Equal(4410, raw.Length);
                // The pulses come out as loud samples, at least ten of them above 1000 over the
                // ten periods.
                Assert.True(raw.Max() > 10000);
                Assert.True(raw.Count(v => v > 1000) >= 10);
            }
        }

        [Fact]
        public void Frames_with_a_bad_CRC_or_a_short_header_raise_nothing_and_later_frames_still_parse()
        {
            using (var module = new StandInModule())
            {
                module.Pulses[5] = 250;
                var reader = new DALNORIOOnlineReader(module) { PhaseControllerEnabled = false };
                var count = 0;
                reader.NewData += (s, e) => count++;
                reader.Waveform += (s, e) => count++;

                // Flipping byte 20 breaks the CRC. A waveform frame with a 10-byte payload is too
                // short for its header, so neither frame raises anything.
                var bad = module.DataFrame();
                bad[20] ^= 0xFF;
                module.Send(bad);
                module.Send(Frame.Wrap(new byte[10], StackCommand.CmdWaveform));
                Assert.Equal(0, count);

                var good = module.DataFrame();
                // A good frame cut at byte 30 is buffered and parsed once its rest arrives.
                module.Send(good.Take(30).ToArray());
                Assert.Equal(0, count);
                module.Send(good.Skip(30).ToArray());
                Assert.Equal(1, count);
            }
        }
    }
}
