using System;
using JalvaRel.IO.F73;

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

        /// <summary>
        /// The last dataset a function-73 read handed on; null when none.
        /// </summary>
        public Function73ResultBlocks BlockResult { get; set; }
    }
}
