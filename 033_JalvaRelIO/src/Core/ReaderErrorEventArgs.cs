using System;

namespace JalvaRel.IO.Core
{
    public class ReaderErrorEventArgs : EventArgs
    {
        public ReaderErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
