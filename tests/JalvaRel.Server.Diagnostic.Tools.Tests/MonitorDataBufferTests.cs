/*
 * Exercises the two-window pruning of MonitorDataBuffer with real waits. Keep takes a PRPD window
 * and a trend window: it clears the pulses of frames older than the first and removes frames older
 * than the second. IncreaseLife lengthens how long the held frames last. The Thread.Sleep calls
 * let the frames age between calls to Keep.
 */
using System;
using System.Linq;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.Server.Diagnostic.Charts;
using Xunit;

namespace JalvaRel.Server.Diagnostic.Tools.Tests
{
    public class MonitorDataBufferTests
    {
        /// <summary>
        /// One channel-1 frame at 50 Hz with one pulse per amplitude, added to its own descriptor's
        /// Data.
        /// </summary>
        static MonitorData Frame(DateTime time, params double[] amplitudes)
        {
            var descriptor = new MonitorDataDescriptor { Time = time, Freq = 50 };
            var data = new MonitorData(descriptor) { Channel = 1, IsReady = true, SinCount = 50, Timestamp = time };
            foreach (var a in amplitudes)
                data.Pulses.Add(new BriefPulse(data) { ActualAmplitude = a });
            descriptor.Data.Add(data);
            return data;
        }

        [Fact]
        public void Keep_drops_frames_past_the_trend_window_and_the_pulses_of_frames_past_the_prpd_window()
        {
            var buffer = new MonitorDataBuffer();
            var start = new DateTime(2026, 1, 1);
            var old = Frame(start, 0.5, -0.25);
            buffer.Add(1, old, start, old.Parent);
            // Q02 is taken before pruning, so it can be checked after the pulses are gone.
            var q02 = old.Q02();
            Thread.Sleep(400);
            var recent = Frame(start.AddSeconds(1), 0.1);
            buffer.Add(1, recent, recent.Timestamp, recent.Parent);

            // About 400 ms after it was added, the old frame is past the 200 ms PRPD window but
            // well inside the 30 s trend window.
            buffer.Keep(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(30));

            // The old frame stays for the trend with its values, but no longer feeds the PRPD.
            Assert.Equal(2, buffer.Items[1].Count);
            Assert.Empty(old.Pulses);
            Assert.Equal(q02, old.Q02());
            Assert.Equal(1, buffer.ElementCont(1));
            Assert.Equal(new[] { 0.1 }, buffer[1].Select(p => p.ActualAmplitude));
            // The length spans the two frames' timestamps, start to start plus one second.
            Assert.Equal(TimeSpan.FromSeconds(1), buffer.Items[1].Lenght);
            Assert.Same(recent, buffer.GetLast(1));

            // A pause made the frames a second younger: the old one outlives the trend window by it.
            buffer.IncreaseLife(TimeSpan.FromSeconds(1));
            Thread.Sleep(1400);
            // The old frame is about 1.8 s old; less the added second, that is 0.8 s, inside the
            // 1.5 s window, so both frames stay.
            buffer.Keep(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1.5));
            Assert.Equal(2, buffer.Items[1].Count);
            Thread.Sleep(1000);
            // Now about 2.8 s old, or 1.8 s after the added second, which is past 1.5 s, so the
            // old frame goes.
            buffer.Keep(TimeSpan.FromMilliseconds(200), TimeSpan.FromSeconds(1.5));
            Assert.DoesNotContain(buffer.Items[1], f => f.Value == old);
            buffer.Clear();
            // Clear empties the channels, so Last finds nothing for channel 1.
            Assert.Null(buffer.Last(1, null));
        }
    }
}
