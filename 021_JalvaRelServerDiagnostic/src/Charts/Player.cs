/*
 * Play stops any earlier sound, starts the new one from an in-memory WAV, and starts a thread-pool
 * timer. Each timer tick compares the elapsed stopwatch time with the length read from the WAV
 * header. A shared lock keeps Play, Dispose and the ticks from racing over the sound and timer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Text;
using System.Threading;

namespace JalvaRel.Server.Diagnostic.Charts
{
    /// <summary>
    /// Plays a WAV sound in the background and reports how far it got (Progress, about 20 times a second, the last
    /// time with 1). Dispose stops it.
    /// </summary>
    public class Player : IDisposable
    {
        /// <summary>
        /// Guards _sound, _timer and _duration, which Play, Dispose and the timer callbacks touch
        /// from different threads.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Stopwatch _watch = new Stopwatch();
        private SoundPlayer _sound;
        private Timer _timer;
        private TimeSpan _duration;

        public event PlayerProgressEventHandler Progress;

        public void Play(byte[] wav)
        {
            lock (_lock)
            {
                // Ends the previous sound and its timer, so only one plays and reports at a time.
                Stop();
                _duration = Duration(wav);
                _sound = new SoundPlayer(new MemoryStream(wav));
                _sound.Play();
                _watch.Restart();
                // Due time 0 and a 50 ms period give a first report at once and then about 20 a
                // second.
                _timer = new Timer(Tick, null, 0, 50);
            }
        }

        private void Tick(object state)
        {
            double progress;
            lock (_lock)
            {
                // A tick queued before Stop or the final report returns without reporting.
                if (_timer == null)
                    return;
                // For a 2 s sound at 0.5 s elapsed, progress is 0.25. A zero length gives 1 at
                // once, so a single final report.
                progress = _duration.Ticks > 0 ? Math.Min(1, (double)_watch.Elapsed.Ticks / _duration.Ticks) : 1;
                if (progress >= 1)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
            // Raised outside the lock on a thread-pool thread, so handlers that update the UI must
            // marshal themselves.
            Progress?.Invoke(this, new PlayerProgressEventArgs(progress));
        }

        /// <summary>
        /// Length of a PCM WAV: the size of its data chunk over its byte rate.
        /// </summary>
        private static TimeSpan Duration(byte[] wav)
        {
            // 44 bytes is the size of the canonical RIFF/WAVE header, and the byte rate is read
            // from offset 28 of that layout.
            if (wav.Length < 44 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF")
                return TimeSpan.Zero;
            var byteRate = BitConverter.ToUInt32(wav, 28);
            // Walks the chunks after the 12-byte RIFF/WAVE preamble, each an 8-byte id and size
            // followed by its data. For example, a 16-byte fmt chunk at 12 moves the walk to 36.
            for (int position = 12; position + 8 <= wav.Length; )
            {
                var size = BitConverter.ToUInt32(wav, position + 4);
                if (Encoding.ASCII.GetString(wav, position, 4) == "data")
                    return byteRate == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((double)size / byteRate);
                position += 8 + (int)size;
            }
            return TimeSpan.Zero;
        }

        private void Stop()
        {
            // Callers hold _lock, so a tick cannot run its check at the same time.
            _timer?.Dispose();
            _timer = null;
            if (_sound != null)
            {
                _sound.Stop();
                _sound.Dispose();
                _sound = null;
            }
        }

        public void Dispose()
        {
            lock (_lock)
                Stop();
        }
    }
}
