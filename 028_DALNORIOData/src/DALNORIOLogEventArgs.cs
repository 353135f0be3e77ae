/*
 * Immutable event payload for log entries: the constructor sets the message, optional exception,
 * category and type once, and getter-only properties expose them unchanged.
 */
using System;

//
//  23/03/2019: DALNORIO data package
//
namespace DALNORIO.Data
{
    public class DALNORIOLogEventArgs : EventArgs
    {
        public DALNORIOLogEventArgs(string message, Exception exception, DALNORIOLogCategory category, DALNORIOLogType type)
        {
            Message = message;
            Category = category;
            Type = type;
            Exception = exception;
        }

        public DALNORIOLogType Type { get; }
        public DALNORIOLogCategory Category { get; }
        public string Message { get; }
        public Exception Exception { get; }
    }
}
