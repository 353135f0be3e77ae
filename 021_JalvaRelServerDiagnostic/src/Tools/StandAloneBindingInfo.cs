using System.Collections.Generic;
using Jalvarel.Expert.Kernel;
using JalvaRel.CommonObjects;

namespace JalvaRel.Server.Diagnostic
{
    /// <summary>
    /// A stand-alone expert binding with the device and subsystem it binds and the settings stored
    /// for it on that device and object.
    /// </summary>
    public class StandAloneBindingInfo
    {
        public StandAloneBinding Binding { get; set; }

        public Device Device { get; set; }

        public Subsystem Subsystem { get; set; }

        public List<StandAloneSetting> Settings { get; } = new List<StandAloneSetting>();
    }
}
