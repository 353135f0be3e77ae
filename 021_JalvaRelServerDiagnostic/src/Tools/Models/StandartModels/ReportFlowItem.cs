using System;
using JalvaRel.Data;

namespace JalvaRel.Server.Diagnostic.Models.StandartModels
{
    /// <summary>
    /// The latest stored value of one register of a device, as the report hands it to the expert
    /// kernel.
    /// </summary>
    public class ReportFlowItem : ISignalValueAddress
    {
        public uint Address { get; set; }
        public DateTime Time { get; set; }
        public double Value { get; set; }
        public int State { get; set; }
    }
}
