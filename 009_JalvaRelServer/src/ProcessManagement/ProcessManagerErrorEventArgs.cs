/*
 * Event data for Error, holding an exception caught by the loop, a group task or a single entry
 * run.
 */
using System;

namespace JalvaRel.Server.ProcessManagement
{
    public class ProcessManagerErrorEventArgs : EventArgs
    {
        public ProcessManagerErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
