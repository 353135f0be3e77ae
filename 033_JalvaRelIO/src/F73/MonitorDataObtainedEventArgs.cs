using System;
using JalvaRel.Data.IXVANOR;

namespace JalvaRel.IO.F73
{
    public class MonitorDataObtainedEventArgs : EventArgs
    {
        public MonitorDataObtainedEventArgs(MonitorDataDescriptor descriptor)
        {
            Descriptor = descriptor;
        }

        public MonitorDataDescriptor Descriptor { get; }
    }
}
