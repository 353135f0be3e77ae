/*
 * Plays WAV audio held in memory without blocking the caller, and defines event-argument and range
 * types used by the charts. A WavPlayer keeps one SoundPlayer over a writable MemoryStream.
 * Play(byte[]) overwrites that stream from its start and then reassigns it, so the player reloads
 * before playing.
 */
namespace JalvaRel.Server.Diagnostic.Charts
{
    using System;
    using System.IO;
    using System.Media;
    using System.Threading.Tasks;

    internal class WavPlayer : IDisposable
    {
        #region Поля

        private SoundPlayer soundPlayer;

        #endregion

        #region Конструкторы

        public WavPlayer(byte[] buffer)
        {
            // The stream is writable but fixed to the length of buffer, so a later Play(byte[])
            // with a longer array throws on Write.
            var stream = 
                new MemoryStream(buffer, true);
            soundPlayer =
                new SoundPlayer(stream);
        }
        #endregion

        #region Методы

        public void Dispose() =>
            soundPlayer?.Dispose();

        /// <summary>
        /// PlaySync runs on a thread-pool thread, so the returned task completes only when playback
        /// ends.
        /// </summary>
        public async Task Play() =>
            await Task.Run(() =>
            {
                soundPlayer.PlaySync();
            });

        public async Task Play(byte[] buffer) =>
            await Task.Run(() =>
            {
                soundPlayer.Stream.Seek(0, SeekOrigin.Begin);
                soundPlayer.Stream.Write(
                    buffer, 0, buffer.Length);
                soundPlayer.Stream.Seek(0, SeekOrigin.Begin);
                var stream = soundPlayer.Stream;
                // Setting Stream to null and back makes the SoundPlayer drop its loaded data and
                // read the new bytes on the next play.
                soundPlayer.Stream = null;
                soundPlayer.Stream = stream;
                soundPlayer.PlaySync();
            });
        #endregion
    }
    #region AdditionalClasses
    public class FilterEventArgs : EventArgs
    {
        #region Конструкторы
        public FilterEventArgs(System.Collections.Generic.IEnumerable<System.Windows.Point> poly)
        {
            // The sequence is copied into an array once, so later changes to the source don't
            // affect Poly.
            Poly = System.Linq.Enumerable.ToArray(poly);
        }
        #endregion
        #region Свойства

        public System.Windows.Point[] Poly { get; private set; }

        #endregion
    }
    public class PulseSelecterEventArgs : EventArgs
    {
        #region Конструкторы

        public PulseSelecterEventArgs(JalvaRel.Data.IComplexPulse pulse, int clickCount)
        {
            Pulse = pulse;
            ClickCount = clickCount;
        }
        #endregion
        #region Свойства

        public int ClickCount { get; private set; }

        public JalvaRel.Data.IComplexPulse Pulse { get; private set; }

        #endregion
    }
    public class PDArea
    {
        #region Свойства

        public double? AmpFrom { get; set; }

        public double? AmpTo { get; set; }

        public double From { get; set; }

        public double To { get; set; }

        public OxyPlot.OxyColor Color { get; set; }

        #endregion
    }
    #endregion
}
