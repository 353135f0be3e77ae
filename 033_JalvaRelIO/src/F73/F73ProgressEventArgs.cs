using System;

namespace JalvaRel.IO.F73
{
    /// <summary>
    /// Progress of a Function73Reader dataset read: the part done, from 0 to 1.
    /// </summary>
    public class F73ProgressEventArgs : EventArgs
    {
        public F73ProgressEventArgs(double progress)
        {
            Progress = progress;
        }

        public double Progress { get; }
    }
}
