using System;

namespace JalvaRel.PdExpert
{
    /// <summary>
    /// How far a set's processing is (%).
    /// </summary>
    public class SetProgressEventArgs : EventArgs
    {
        public SetProgressEventArgs(double progress)
        {
            Progress = progress;
        }

        public double Progress { get; }
    }
}
