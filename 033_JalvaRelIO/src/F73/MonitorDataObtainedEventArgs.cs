using System;
using System.Collections.Generic;
using JalvaRel.Data.IXVANOR;
using JalvaRel.IO.Core;

namespace JalvaRel.IO.F73
{
    public class MonitorDataObtainedEventArgs : EventArgs
    {
        public MonitorDataObtainedEventArgs(MonitorDataDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public MonitorDataDescriptor Descriptor { get; }

        /// <summary>
        /// The registers read with the frame (empty when none).
        /// </summary>
        public List<Register> Map { get; set; } = new List<Register>();

        /// <summary>
        /// The reader's latest BatteryCallback result (null when none).
        /// </summary>
        public object BatteryInfo { get; set; }
    }
}
