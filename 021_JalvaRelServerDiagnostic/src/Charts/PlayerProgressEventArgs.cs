using System;

namespace JalvaRel.Server.Diagnostic.Charts
{
    public class PlayerProgressEventArgs : EventArgs
    {
        public PlayerProgressEventArgs(double progress)
        {
            Progress = progress;
        }

        /// <summary>
        /// Share of the sound played, 0..1.
        /// </summary>
        public double Progress { get; }
    }
}
