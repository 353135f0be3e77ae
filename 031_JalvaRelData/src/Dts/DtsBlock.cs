using System.Collections.Generic;

namespace JalvaRel.Data.Dts
{
    /// <summary>
    /// The traces of one DTS channel: temperature along the fibre and, if measured, its reflectogram.
    /// </summary>
    public class DtsBlock
    {
        public List<DtsPoint> Temperature { get; } = new List<DtsPoint>();

        public List<DtsPoint> Rfm { get; } = new List<DtsPoint>();
    }
}
