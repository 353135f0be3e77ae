using JalvaRel.CommonControlos;
using System.Collections.Generic;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// The vector diagram points of one transformer side: the current imbalance (gamma at its phase)
    /// and KT (at its phase), one point per measurement.
    /// </summary>
    public class PolarGroup
    {
        public string Name { get; set; }

        public List<PolarChartPoint> Imb { get; } = new List<PolarChartPoint>();

        public List<PolarChartPoint> Tem { get; } = new List<PolarChartPoint>();

        public bool Any
        {
            get { return Imb.Count > 0 || Tem.Count > 0; }
        }
    }
}
