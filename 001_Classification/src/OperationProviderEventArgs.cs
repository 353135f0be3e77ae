/*
 * Event data carrying a single progress value, fixed at construction and read-only afterwards.
 */
using JalvaRel.PdExpert;
using System;

namespace Classification
{
    public class OperationProviderEventArgs : EventArgs
    {
        public OperationProviderEventArgs(double progress)
        {
            Progress = progress;
        }

        public double Progress { get; }
    }

}
