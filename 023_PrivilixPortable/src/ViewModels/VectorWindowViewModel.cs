using JalvaRel.CommonControlos;
using Privilix.Portable.CustomTools;
using Privilix.Portable.DataModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Privilix.Portable.ViewModels
{
    /// <summary>
    /// Vector diagrams of the bushing monitor (TDMM3F): for each transformer side the gamma and KT
    /// values of every measurement of the folder, at their phase angles, as the browser parses them
    /// from the headers (ids 1000 gamma, 1001 gamma phase, 1003 KT, 1004 KT phase; side by channel).
    /// </summary>
    public class VectorWindowViewModel
    {
        private const ushort Gamma = 1000;
        private const ushort GammaPhase = 1001;
        private const ushort KT = 1003;
        private const ushort KTPhase = 1004;

        private readonly DeviceFolder _folder;

        public VectorWindowViewModel(DeviceFolder folder, CustomToolsExecutionContext context)
        {
            _folder = folder;
        }

        /// <summary>
        /// The groups by side name, loaded off the UI thread.
        /// </summary>
        public Task<Dictionary<string, PolarGroup>> Load()
        {
            return Task.Run(() =>
            {
                var groups = new Dictionary<string, PolarGroup>();
                foreach (var measure in _folder.GetMeasures().OrderBy(m => m.Time).ToArray())
                {
                    if (measure.HeaderParameters == null)
                    {
                        measure.HeaderParameters = measure.LoadHeaderParameters();
                    }
                    var parameters = measure.HeaderParameters?.Parameters;
                    if (parameters == null)
                    {
                        continue;
                    }
                    foreach (var side in parameters.Where(p => p.Id >= Gamma && p.Id <= KTPhase).GroupBy(p => p.Channel))
                    {
                        var name = side.First().Group ?? string.Empty;
                        if (!groups.TryGetValue(name, out var group))
                        {
                            group = new PolarGroup { Name = name };
                            groups.Add(name, group);
                        }
                        AddPoint(group.Imb, side, Gamma, GammaPhase);
                        AddPoint(group.Tem, side, KT, KTPhase);
                    }
                }
                return groups;
            });
        }

        private static void AddPoint(List<PolarChartPoint> points, IEnumerable<NamedParameter> side, ushort value, ushort angle)
        {
            var v = side.FirstOrDefault(p => p.Id == value);
            var a = side.FirstOrDefault(p => p.Id == angle);
            if (v != null && a != null)
            {
                points.Add(new PolarChartPoint { Angle = a.Value, Value = v.Value });
            }
        }
    }
}
