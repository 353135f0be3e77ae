/*
 * Wraps what a custom reader hands to handlers of its Result event.
 */
using System;

namespace JalvaRel.IO.Core
{
    public class ReaderResultEventArgs : EventArgs
    {
        public ReaderResultEventArgs(IExecutionResult result)
        {
            Result = result;
        }

        public IExecutionResult Result { get; }
    }
}
