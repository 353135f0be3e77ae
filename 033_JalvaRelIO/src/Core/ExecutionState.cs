using System;

namespace JalvaRel.IO.Core
{
    /// <summary>
    /// Outcome of one reader execution: whether a result came and whether it is newer than the last one.
    /// </summary>
    public class ExecutionState
    {
        public bool GotResult { get; set; }

        public bool IsResultNew { get; set; }

        /// <summary>
        /// Device time of the result.
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Bytes received.
        /// </summary>
        public long DataSize { get; set; }
    }
}
