using System;

namespace JalvaRel.Data
{
    /// <summary>
    /// What a dataset's header block tells: when the measurement started.
    /// </summary>
    public class SignalHeaderData
    {
        public DateTime StartTime { get; set; }
    }
}
