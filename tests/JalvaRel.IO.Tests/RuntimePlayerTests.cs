/*
 * Tests RuntimePlayer on a recording of three frames, 100 ms apart on channel 2, with one pulse
 * each. The constructor writes the recording anew into a fresh temp folder for each test, and
 * Dispose deletes it. One test plays the file back, looping at its end. The other converts the
 * file to build the index and the channel matrix, then crops a part into a file of its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using JalvaRel.Data;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO.F73;
using Xunit;

namespace JalvaRel.IO.Tests
{
    /// <summary>A live recording (.msrt) played back and converted, as Privilix Portable's online window and browsers use it.</summary>
    public class RuntimePlayerTests : IDisposable
    {
        private static readonly DateTime Start = new DateTime(2026, 1, 2, 3, 4, 5);
        /// <summary>
        /// A unique folder per test instance, so tests do not share a recording.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _file;

        public RuntimePlayerTests()
        {
            Directory.CreateDirectory(_folder);
            using (var recorder = new RuntimePlayer(_folder, Start))
            {
                _file = recorder.Filename;
                // Frames at 0, 100 and 200 ms, with amplitudes 0.01, 0.02 and 0.03.
                for (int i = 0; i < 3; i++)
                {
                    var frame = new MonitorDataDescriptor { Time = Start.AddMilliseconds(100 * i), Freq = 50, PhShift = 30 };
                    var channel = new MonitorData(frame) { Channel = 2, IsEnabled = true, IsReady = true, SinCount = 5 };
                    channel.Pulses.Add(new BriefPulse(channel) { ActualAmplitude = 0.01 * (i + 1), Phase = 90 });
                    frame.Data.Add(channel);
                    recorder.Append(new MonitorDataObtainedEventArgs(frame));
                }
                Assert.Equal(3, recorder.IndexCount);
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void PlaybackGivesTheFramesInTurnRoundAndRound()
        {
            // The recording is named by its start time in ticks.
            Assert.Equal($"{Start.Ticks}.msrt", Path.GetFileName(_file));
            using (var player = new RuntimePlayer(_file, true))
            {
                // Opened for playback before any conversion, the file has no index yet, and
                // NeedConversion says so.
                Assert.Null(player.IndexCount);
                Assert.True(player.NeedConversion());
                // Created and Min are the start time; Max is the last frame, at 200 ms.
                Assert.Equal((Start, Start, Start.AddMilliseconds(200)), (player.Created, player.Min, player.Max));
                // The manual shift appears as PhShiftManual on every frame played.
                player.CustomPhaseShift = 12;
                // Starting at 50 ms, the next frames are those at 100 and 200 ms; playback then
                // wraps to 0 and raises Overflow.
                player.Time = Start.AddMilliseconds(50);
                var frames = new List<MonitorDataDescriptor>();
                var overflows = 0;
                player.Overflow += (sender, e) => overflows++;
                player.NewDataObtained += (sender, e) => { lock (frames) frames.Add(e.Descriptor); };
                var watch = Stopwatch.StartNew();
                while (overflows == 0 && watch.Elapsed < TimeSpan.FromSeconds(5))
                    Thread.Sleep(20);
                // After pausing, a short wait lets a frame already in flight arrive before the
                // frames are checked and counted.
                player.IsPaused = true;
                Thread.Sleep(200);
                lock (frames)
                {
                    Assert.Equal(new[] { 100, 200, 0 }, frames.Take(3).Select(f => (int)(f.Time - Start).TotalMilliseconds));
                    Assert.All(frames, f => Assert.Equal(12, f.PhShiftManual));
                }
                var count = frames.Count;
                Thread.Sleep(300);
                // No frames are added while paused.
                Assert.Equal(count, frames.Count);
            }
        }

        [Fact]
        public void ConvertedRecordingHoldsTheMatrixOfItsChannelsAndCropsAPart()
        {
            using (var player = new RuntimePlayer(_file, false))
            {
                // There is no matrix before conversion.
                Assert.Null(player.LoadMatrix());
                player.Convert();
                var matrix = player.LoadMatrix().Single();
                Assert.Equal(2, matrix.Channel);
                // Three pulses in all, one from each frame.
                Assert.Equal(3, ((DevicePdMatrix)matrix).Items.Sum(i => i.Count));
                // The browsers convert again without the channels above their last one.
                player.Convert(1);
                // Convert(1) leaves channel 2 out, so the matrix list is empty rather than null,
                // while the index still counts all three frames.
                Assert.Empty(player.LoadMatrix());
                Assert.Equal(3, player.IndexCount);

                player.Time = Start.AddMilliseconds(100);
                // CeopAsync crops 100 ms from the player's Time. The frames at 100 and 200 ms,
                // both ends included, go into a new file.
                var crop = player.CeopAsync(TimeSpan.FromMilliseconds(100)).Result;
                try
                {
                    using (var part = new RuntimePlayer(crop, true))
                        Assert.Equal((2, Start.AddMilliseconds(100), Start.AddMilliseconds(200)), (part.IndexCount.Value, part.Min, part.Max));
                }
                finally
                {
                    // The crop is written into a directory of its own, which is removed here
                    // whether or not the check passes.
                    Directory.Delete(Path.GetDirectoryName(crop), true);
                }
            }
        }
    }
}
