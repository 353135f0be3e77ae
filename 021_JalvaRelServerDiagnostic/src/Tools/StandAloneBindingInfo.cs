using System.Collections.Generic;
using Jalvarel.Expert.Kernel;
using JalvaRel.Server.Diagnostic.Tools;

namespace JalvaRel.Server.Diagnostic
{
    /// <summary>
    /// A stand-alone expert binding with the device (of the bindings window's object tree) and the
    /// subsystem it binds, and the settings stored for it on that device and object.
    /// </summary>
    public class StandAloneBindingInfo
    {
        public StandAloneBinding Binding { get; set; }

        public SubDevice Device { get; set; }

        public Subsystem Subsystem { get; set; }

        public List<StandAloneSetting> Settings { get; } = new List<StandAloneSetting>();
    }
}
