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

        /// <summary>
        /// A device error register read (a monitoring reader's ErrorRegister).
        /// </summary>
        public ReaderErrorEventArgs(ushort? errors)
        {
            Errors = errors;
        }

        /// <summary>
        /// The value of the device's error register; null when none was read.
        /// </summary>
        public ushort? Errors { get; }
    }
}
